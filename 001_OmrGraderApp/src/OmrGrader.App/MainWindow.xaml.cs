/*
 * Lists saved exams and stored templates in two grids, and lets the user create, open and delete
 * exams, and import, preview and delete templates. Both libraries are built from the same
 * AppPaths. Reload rebuilds the row records from them after every change. Opening an exam loads
 * its session off the UI thread and shows one ExamWindow per folder. When licensing is enabled,
 * the badge and the visible tabs follow the current license mode, refreshed by service events, a
 * one-minute timer and window activation.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OmrGrader.App.Licensing;
using OmrGrader.Core.Data;
using OmrGrader.Core.Licensing;
using OmrGrader.Core.Templates;

namespace OmrGrader.App;

public partial class MainWindow : Window
{
    private readonly AppPaths _paths = AppPaths.Default;
    private readonly TemplateLibrary _templates;
    private readonly ExamLibrary _exams;
    /// <summary>
    /// Full paths of exams whose session is still loading; case is ignored to match how WindowOf
    /// compares folders.
    /// </summary>
    private readonly HashSet<string> _opening = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Window to restore and activate after a later sign-in; ShowAccount sets it and ApplySignIn
    /// clears it.
    /// </summary>
    private Window? _returnTo;
    /// <summary>
    /// Null until ApplySignIn first runs, which lets that first call set tab visibility without
    /// switching tabs or restoring _returnTo.
    /// </summary>
    private bool? _signedIn;

    public MainWindow()
    {
        InitializeComponent();
        _templates = new TemplateLibrary(_paths);
        _exams = new ExamLibrary(_paths);
        // Several Loaded handlers are attached; they run in the order they were added, so the
        // grids fill before the signature, update and licensing work starts.
        Loaded += (_, _) => Reload();
        var installed = Updater.InstalledVersion;
        if (installed != null) Title += " — الإصدار " + installed;

        var copyright = typeof(MainWindow).Assembly
                          .GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute), false)
                          .OfType<System.Reflection.AssemblyCopyrightAttribute>()
                          .FirstOrDefault()?.Copyright ?? "شركة المثال للبرمجيات";
        PublisherText.Text = "مُصحِّح الأوراق · Evnovia OMR "
            + Licensing.LicenseService.AppVersion.ToString(3) + " · " + copyright;

        // Who published this exact file, as Windows itself sees it.
        Loaded += async (_, _) => await ShowSignatureAsync();

        Loaded += async (_, _) => await Updater.CheckAsync(this);

        // The badge and Account tab are shown here, before any license events are wired;
        // StartLicensing adds those later.
        if (LicenseConfig.Enabled)
        {
            LicenseBadge.Visibility = Visibility.Visible;
            AccountTab.Visibility = Visibility.Visible;
            UpdateLicenseBadge();
        }
        // Started only after the window has loaded.
        Loaded += (_, _) => StartLicensing();
    }

    private async System.Threading.Tasks.Task ShowSignatureAsync()
    {
        // With no process path there is nothing to check, so the signature line stays hidden.
        var exe = Environment.ProcessPath;
        if (exe is null) return;
        // The file check runs on a pool thread so the window stays responsive; the result is
        // applied after the await on the UI thread.
        var sig = await System.Threading.Tasks.Task.Run(()
            => Core.Licensing.FileSignature.Check(exe));
        if (sig.Valid)
        {
            SignatureText.Text = "✓ موقّع رقميًّا ومتحقَّق منه";
            SignatureText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x1B, 0x5E, 0x20));
            SignatureText.ToolTip =
                $"الناشر: {sig.Signer}\nجهة إصدار الشهادة: {sig.Issuer}\n" +
                $"الشهادة صالحة حتى {sig.CertificateValidUntil:yyyy/MM/dd}\n" +
                "تحقّق ويندوز الآن أن ملف البرنامج لم يتغيّر منذ وقّعته المؤسسة.";
        }
        else
        {
            SignatureText.Text = "⚠ ملف البرنامج غير موقّع من الناشر";
            SignatureText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xB4, 0x23, 0x18));
            SignatureText.ToolTip = "قد يكون معدَّلًا أو منسوخًا من غير مصدره. نزّل البرنامج من grader.example فقط.";
        }
        SignatureText.Visibility = Visibility.Visible;
    }

    private void StartLicensing()
    {
        if (!LicenseConfig.Enabled) return;
        var svc = LicenseService.Default;
        // The service may raise Changed from another thread, so the badge update is marshalled
        // through the dispatcher.
        svc.Changed += () => Dispatcher.InvokeAsync(UpdateLicenseBadge);
        // The one-minute tick and the Activated hook re-read the license state, so a change shows
        // up even when no event is raised.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        timer.Tick += (_, _) => UpdateLicenseBadge();
        timer.Start();
        Activated += (_, _) => UpdateLicenseBadge();

        LicenseMonitor.Start();
    }

    private void UpdateLicenseBadge()
    {
        var state = LicenseService.Default.Current();
        LicenseBadgeText.Text = LicenseText.Badge(state);
        // Any mode other than None counts as signed in.
        ApplySignIn(state.Mode != LicenseMode.None);
        Account.Refresh();
    }

    /// <summary>Shows only the Account tab while nobody is signed in, and opens it then.</summary>
    private void ApplySignIn(bool signedIn)
    {
        // Repeated calls with the same state do nothing. For example, a first call with true only
        // makes the tabs visible, while a later change from false to true also selects the Exams
        // tab and brings back the waiting window.
        if (_signedIn == signedIn) return;
        var first = _signedIn is null;
        _signedIn = signedIn;

        if (!signedIn)
        {
            // While signed out, the Account tab is selected and every other tab is hidden below.
            MainTabs.SelectedItem = AccountTab;
        }
        else if (!first)
        {
            // Signing in happens here; the window that asked for it is waiting.
            MainTabs.SelectedItem = ExamsTab;
            var back = _returnTo;
            // The waiting window is restored only if it is still loaded; _returnTo is cleared
            // either way so it is used once.
            if (back is not null && back.IsLoaded) { SystemCommands.RestoreWindow(back); back.Activate(); }
            _returnTo = null;
        }
        var v = signedIn ? Visibility.Visible : Visibility.Collapsed;
        AccountTab.Visibility = TemplatesTab.Visibility = ExamsTab.Visibility = LicenseBadge.Visibility = v;
        // ClearValue returns the border to its style or default value instead of a fixed
        // thickness.
        if (signedIn) MainTabs.ClearValue(Control.BorderThicknessProperty);
        else MainTabs.BorderThickness = new Thickness(0);
    }

    private void LicenseBadge_Click(object sender, RoutedEventArgs e) => MainTabs.SelectedItem = AccountTab;

    /// <summary>Opens the Account tab; used from other windows when access is needed.</summary>
    public void ShowAccount(string? notice, Window? returnTo = null)
    {
        // Stores the window to return to; ApplySignIn uses and clears it once the state changes to
        // signed in.
        _returnTo = returnTo;
        Activate();
        MainTabs.SelectedItem = AccountTab;
        Account.ShowSignIn(notice, false);
    }

    // ---------------------------------------------------------------- tabs

    private void Reload()
    {
        // Rows are snapshots built from the libraries, so the grids change only when Reload runs
        // again.
        ExamsGrid.ItemsSource = _exams.List().Select(e => new ExamRow(
            e.Folder, e.Exam.Name, e.Exam.TemplateName, e.Exam.Sheets.Count,
            e.Exam.CreatedAt.ToString("yyyy/MM/dd HH:mm"))).ToList();
        // Sections other than Flag are joined as title and question count; for example, sections A
        // with 20 questions and B with 10 become "A 20، B 10".
        TemplatesGrid.ItemsSource = _templates.List().Select(t => new TemplateRow(
            t, t.Name, t.Template.LayoutCode ?? "—", t.Template.BubbleCount,
            string.Join("، ", t.Template.Sections.Where(s => s.Kind != SectionKind.Flag)
                .Select(s => $"{s.Title} {s.Questions.Count}")))).ToList();
    }

    // ---------------------------------------------------------------- exams

    private void NewExam_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new NewExamWindow(_templates) { Owner = this };
        var ok = dialog.ShowDialog() == true;
        // Reload runs before the result is checked, so the lists refresh even when the dialog is
        // cancelled.
        Reload();
        if (!ok) return;
        var exam = new Exam { Name = dialog.ExamName, TemplateName = dialog.SelectedTemplate.Name };
        // The new exam is saved to its folder first, then listed, then opened from that folder.
        var folder = _exams.Create(exam);
        Reload();
        OpenExam(folder);
    }

    /// <summary>Targets the row whose button was clicked, not the current selection.</summary>
    private static ExamRow? RowOf(object sender) => (sender as FrameworkElement)?.DataContext as ExamRow;

    private void ExamsGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click uses the grid selection, while the row buttons use RowOf.
        if (ExamsGrid.SelectedItem is ExamRow row) OpenExam(row.Folder);
    }

    private void OpenExamRow_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row) OpenExam(row.Folder);
    }

    /// <summary>
    /// Folders are compared as full paths with case ignored, so a relative or differently cased
    /// path still finds the open window.
    /// </summary>
    private static ExamWindow? WindowOf(string folder)
        => System.Windows.Application.Current.Windows.OfType<ExamWindow>()
            .FirstOrDefault(w => string.Equals(Path.GetFullPath(w.Folder),
                                               Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase));

    private async void OpenExam(string folder)
    {
        // An exam that is already open is restored and brought forward rather than opened twice.
        var already = WindowOf(folder);
        if (already != null)
        {
            if (already.WindowState == WindowState.Minimized) SystemCommands.RestoreWindow(already);
            already.Activate();
            return;
        }
        var key = Path.GetFullPath(folder);
        // The key is added before the await and removed in finally; DeleteExamRow checks this set
        // so an exam cannot be deleted while it is loading.
        if (!_opening.Add(key)) return;               // already opening; ignore double clicks

        try
        {
            // The work happens off-thread, the cursor explains the wait. A failure is reported.
            Cursor = Cursors.Wait;
            // The session is opened on a pool thread; after the await, the window is created back
            // on the UI thread.
            var session = await Task.Run(() => ExamSession.Open(folder, _templates));
            var window = new ExamWindow(session) { Owner = this };
            window.Closed += (_, _) => Reload();      // result counts may have changed
            window.Show();
        }
        catch (Exception ex) when (ex is IOException or TemplateBuildException or InvalidDataException
                                       or UnauthorizedAccessException)
        {
            Ui.Error(this, "تعذّر فتح الاختبار:\n" + ex.Message);
        }
        finally
        {
            // Cleared whether the open succeeded or failed, so the same exam can be tried again.
            _opening.Remove(key);
            Cursor = null;
        }
    }

    private void OpenExamFolderRow_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row) return;
        // The folder is quoted so that a path containing spaces reaches Explorer as a single
        // argument.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{row.Folder}\"")
        { UseShellExecute = true });
    }

    private void DeleteExamRow_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row) return;
        // Deletion is refused while the exam has a window or is still loading.
        if (WindowOf(row.Folder) != null || _opening.Contains(Path.GetFullPath(row.Folder)))
        { Ui.Error(this, "هذا الاختبار مفتوح الآن. أغلق نافذته أولًا ثم احذفه."); return; }
        if (!Ui.Confirm(this, $"حذف الاختبار «{row.Name}» بكل أوراقه ونتائجه؟ لا يمكن التراجع.")) return;
        // The recursive delete removes every sheet and result; if it fails partway, the Reload
        // below shows whatever is left.
        try { Directory.Delete(row.Folder, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Ui.Error(this, "تعذّر حذف الاختبار كاملًا — هل أحد ملفاته مفتوح في برنامج آخر؟\n" + ex.Message); }
        Reload();
    }

    // ---------------------------------------------------------------- templates

    private void AddPortalTemplate_Click(object sender, RoutedEventArgs e)
    {
        var stored = TemplateImport.FromPortal(this, _templates);
        if (stored is null) return;
        Reload();
        // Reload creates new row objects, so the imported template is found again by its folder;
        // selecting it triggers the preview.
        TemplatesGrid.SelectedItem = TemplatesGrid.Items.OfType<TemplateRow>()
            .FirstOrDefault(r => r.Stored.Folder == stored.Folder);
    }

    private void DeleteTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (TemplatesGrid.SelectedItem is not TemplateRow row) return;
        // A template is kept while any saved exam names it, matched by exact string equality.
        if (_exams.List().Any(x => x.Exam.TemplateName == row.Name))
        { Ui.Error(this, "هذا القالب مستعمل في اختبارات محفوظة، فلا يُحذف."); return; }
        if (!Ui.Confirm(this, $"حذف القالب «{row.Name}»؟")) return;
        try { _templates.Delete(row.Stored); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Ui.Error(this, "تعذّر حذف القالب كاملًا — هل أحد ملفاته مفتوح في برنامج آخر؟\n" + ex.Message); }
        Reload();
    }

    private void TemplatesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no selection, the preview is cleared and the details text keeps its previous value.
        if (TemplatesGrid.SelectedItem is not TemplateRow row)
        { TemplatePreview.Sheet.Show(null, null, Array.Empty<Overlay>()); return; }
        var tpl = row.Stored.Template;
        TemplateDetails.Text =
            $"{tpl.Name} — {(tpl.Direction == ReadingDirection.RightToLeft ? "ورقة عربية" : "ورقة إنجليزية")}، " +
            $"الباركود: {(tpl.BarcodeBox != null ? "موجود" : "لا يوجد")}. " +
            "الدوائر الزرقاء = الفقاعات التي تعرّف عليها البرنامج.";
        // Renders page index 0 of the template PDF; the rendering is disposed when the method
        // returns, after it has been converted to a bitmap.
        using var rendering = Core.Imaging.ImageLoader.RenderPdfPage(row.Stored.PdfPath, 0, 110);
        // Every option box of the template becomes an outline overlay on the preview.
        var overlays = tpl.AllOptions.Select(o => new Overlay(o.Box, OverlayKind.Outline)).ToList();
        TemplatePreview.Sheet.Show(Ui.ToBitmap(rendering), tpl, overlays);
    }

    // ---------------------------------------------------------------- rows

    /// <summary>An exam as shown in the list.</summary>
    public sealed record ExamRow(string Folder, string Name, string TemplateName, int SheetCount, string Created);

    /// <summary>A template as shown in the list.</summary>
    public sealed record TemplateRow(StoredTemplate Stored, string Name, string Layout, int Bubbles, string Sections);
}
