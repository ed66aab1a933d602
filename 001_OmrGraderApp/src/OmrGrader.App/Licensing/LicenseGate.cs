using System.Windows;
using OmrGrader.Core.Licensing;

namespace OmrGrader.App.Licensing;

/// <summary>
/// License checks, asked where the action happens.
/// </summary>
internal static class LicenseGate
{
    /// <summary>Opens the account tab and stops.</summary>
    public static void RequireSignIn(Window owner, string notice)
    {
        // The panel lives on the collection window, not the exam being opened: from an
        // exam it belongs to that exam, so a school number typed there would not save at all.
        var account = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        // With no collection window open there is nowhere to sign in, so only the notice is shown.
        if (account is null)
        {
            Ui.Info(owner, notice);
            return;
        }
        // An exam behind the tabs would hide the notice and the sign-in.
        if (!ReferenceEquals(owner, account)) owner.WindowState = WindowState.Minimized;
        // The exam window is handed over only when it is a different window; null means the
        // request came from the collection window itself.
        account.ShowAccount(notice, ReferenceEquals(owner, account) ? null : owner);
    }

    /// <summary>
    /// May the scan start?
    /// </summary>
    public static bool AllowScan(Window owner)
    {
        // Licensing switched off: every scan goes ahead without asking the license service.
        if (!LicenseConfig.Enabled) return true;

        LicenseState state = LicenseService.Default.Current();
        switch (state.Mode)
        {
            case LicenseMode.None:
                RequireSignIn(owner,
                    "سجّل الدخول بحسابك أولًا. بعد الدخول تعود نافذة الاختبار، فابدأ المسح.");
                return false;

            case LicenseMode.Full:
                return true;

            case LicenseMode.UpdateRequired:
                Ui.Info(owner, "هذا الإصدار من البرنامج قديم ولا يمسح حتى يُحدَّث.\n\n"
                             + "أغلق البرنامج وافتحه وأنت متصل بالإنترنت فيتحدّث تلقائيًّا، أو نزّل آخر إصدار من صفحة التحميل في الموقع.");
                return false;

            case LicenseMode.Free:
                // A free plan with counts: under the limit the scan just starts; at or over it (30
                // used of 30) the teacher must confirm.
                if (state.Claims is { Plan: "free" } free)
                {
                    if (free.FreeUsed >= free.FreeLimit)
                        return Ui.Confirm(owner,
                            $"استُعملت أوراقك المجانية لهذا الفصل ({free.FreeUsed} من {free.FreeLimit}).\n\n"
                            + "تستطيع المسح الآن، لكن درجات الأوراق الجديدة لا تظهر حتى تشترك من "
                            + "«حسابي» ← «الاشتراك والدفع». متابعة المسح؟");
                    return true;
                }
                // Free mode without free-plan claims: a recheck starts without being awaited, and
                // the teacher decides from the message already in hand.
                LicenseMonitor.RunAsync(true); // if it has lapsed since, the badge says so
                return Ui.Confirm(owner, state.MessageAr + "\n\nمتابعة المسح؟");

            // Any other mode shows its message and blocks the scan.
            default:
                Ui.Info(owner, state.MessageAr);
                return false;
        }
    }
}
