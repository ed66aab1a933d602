namespace OmrGrader.Core.Licensing;

/// <summary>ورقة مصحّحة ضمن الحصة المجانية.</summary>
public sealed record FreeScan
{
    /// <summary>رقم الحساب.</summary>
    public long AccountId { get; init; }

    /// <summary>الفصل.</summary>
    public string Term { get; init; } = "";

    /// <summary>وقت التصحيح (UTC).</summary>
    public long ScannedAtUtc { get; init; }
}
