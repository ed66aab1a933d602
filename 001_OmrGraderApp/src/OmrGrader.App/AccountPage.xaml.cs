using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using OmrGrader.App.Licensing;
using OmrGrader.Core.Licensing;

namespace OmrGrader.App;

/// <summary>
/// The Account tab: sign in with the portal account, see the licence state, refresh it now, open
/// the portal's subscription page, sign out.
/// </summary>
public partial class AccountPage : UserControl
{
    public AccountPage() => InitializeComponent();

    /// <summary>Shows the current licence state, and the sign-in form while nobody is signed in.</summary>
    public void Refresh()
    {
        var state = LicenseService.Default.Current();
        StateText.Text = state.MessageAr;
        AccountText.Text = LicenseService.Default.AccountName ?? state.Claims?.AccountName ?? "";
        var signedIn = state.Mode != LicenseMode.None;
        SignInPanel.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SignedInPanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        if (signedIn) NoticeText.Visibility = Visibility.Collapsed;
    }

    /// <summary>Shows the sign-in form with a notice saying why it is needed.</summary>
    public void ShowSignIn(string? notice, bool focusPassword)
    {
        Refresh();
        NoticeText.Text = notice ?? "";
        NoticeText.Visibility = string.IsNullOrEmpty(notice) ? Visibility.Collapsed : Visibility.Visible;
        if (focusPassword) PasswordBox.Focus(); else EmailBox.Focus();
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        if (email == "" || PasswordBox.Password == "")
        {
            ProblemText.Text = email == "" ? "اكتب البريد الإلكتروني." : "اكتب كلمة المرور.";
            return;
        }
        SignInButton.IsEnabled = false;
        ProblemText.Text = "جارٍ تسجيل الدخول…";
        var problem = await LicenseService.Default.SignInAsync(email, PasswordBox.Password);
        SignInButton.IsEnabled = true;
        ProblemText.Text = problem ?? "";
        if (problem is null) PasswordBox.Clear();
        Refresh();
    }

    private async void RefreshNow_Click(object sender, RoutedEventArgs e)
    {
        ProblemText.Text = "جارٍ التحديث…";
        var outcome = await LicenseMonitor.RunAsync(force: true);
        ProblemText.Text = outcome is null or ApiOutcome.Ok ? "" : "تعذّر التحديث الآن. تحقّق من الإنترنت وأعد المحاولة.";
        Refresh();
    }

    /// <summary>«حسابي» ← «الاشتراك والدفع» is the portal's page, opened in the browser.</summary>
    private void Subscribe_Click(object sender, RoutedEventArgs e)
    {
        var page = new Uri(new Uri(LicenseConfig.ApiBaseUrl), "../../account/billing");
        Process.Start(new ProcessStartInfo(page.ToString()) { UseShellExecute = true });
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        if (!Ui.Confirm(Window.GetWindow(this), "تسجيل الخروج من حسابك على هذا الجهاز؟")) return;
        await LicenseService.Default.SignOutAsync();
        Refresh();
    }
}
