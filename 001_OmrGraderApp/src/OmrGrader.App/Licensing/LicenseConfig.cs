using OmrGrader.Core.Licensing;

namespace OmrGrader.App.Licensing;

/// <summary>Where the licence API is. The licence itself is always in force.</summary>
internal static class LicenseConfig
{
    /// <summary>Always true: nothing turns the licence off.</summary>
    public static bool Enabled => true;

    /// <summary>The licence API, from the setting <c>OMR_LICENSE_API</c> when it is given.</summary>
    public static string ApiBaseUrl
        => Environment.GetEnvironmentVariable("OMR_LICENSE_API") is { Length: > 0 } url ? url : LicenseApiClient.DefaultBaseUrl;
}

/// <summary>Short texts about the licence, for the badge in the main window.</summary>
internal static class LicenseText
{
    public static string Badge(LicenseState state) => state.Mode switch
    {
        LicenseMode.None => "لم تسجّل الدخول",
        LicenseMode.UpdateRequired => "حدّث البرنامج",
        LicenseMode.Free when state.Claims is { Plan: "free" } c => $"الحصة المجانية: {c.FreeUsed} من {c.FreeLimit}",
        LicenseMode.Free => "الحصة المجانية",
        _ => state.Claims?.Plan == "trial" ? "الفترة التجريبية" : "مشترك",
    };
}
