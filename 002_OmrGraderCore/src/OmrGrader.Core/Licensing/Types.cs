/*
 * Licence state with mode, optional claims and a message; scanning is allowed only in Full mode.
 */
namespace OmrGrader.Core.Licensing;

public sealed record LicenseState(
    LicenseMode Mode,
    LicenseClaims? Claims,
    string MessageAr)
{
    /// <summary>هل يُسمح بالمسح والتصحيح؟</summary>
    public bool CanScan => Mode is LicenseMode.Full;
}
