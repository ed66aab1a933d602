/*
 * Drives one open exam session in a window. Pages from a TWAIN scanner or from image and PDF files
 * are fed to _session.AddPage in parallel, then graded and saved. The results fill the grade
 * table, and the selected sheet is drawn with overlays. The teacher can then correct a sheet's
 * role, student number or marks. Every long operation sets _busy, which makes most handlers return
 * early. Each one ends in a finally block that grades, saves, clears busy and calls Refresh, which
 * rebuilds the whole view from the session. Manual edits change the sheets in place, and _unsaved
 * keeps each edited sheet's first state for saving or undo. For that reason ResolveUnsaved runs
 * before any action that regrades, exports or closes. Licence changes and free-sheet syncs reload
 * _session.FreeSheets, which decides what _session.Withheld hides.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using OmrGrader.App.Licensing;
using OmrGrader.Core.Data;
using OmrGrader.Core.Export;
using OmrGrader.Core.Grading;
using OmrGrader.Core.Imaging;
using OmrGrader.Core.Licensing;
using OmrGrader.Core.Recognition;
using OmrGrader.Core.Templates;

namespace OmrGrader.App;

/// <summary>
/// An open exam: the left column has the roster, the grading scheme, and
/// scanning; the middle has the grade table; the right has the sheet image
/// with the recognised bubbles drawn over it. One window per exam, so a
/// teacher can work in several exams at once.
/// </summary>
public partial class ExamWindow : Window
{
    /// <summary>
    /// Owns the exam, template, roster, grader and images; the window saves it on Closing and
    /// disposes it on Closed.
    /// </summary>
    private readonly ExamSession _session;
    /// <summary>
    /// Stays null until a TWAIN driver is found; LoadScanners replaces it, and Closed disposes it.
    /// </summary>
    private ScannerService? _scanner;
    /// <summary>
    /// True while a scan, import or reread runs. Edit and export handlers return at once while it
    /// is set, and Refresh then leaves the status text to the running operation.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only while ShowSelectedSheet writes RoleBox, so the resulting SelectionChanged is not
    /// taken as a teacher's role change.
    /// </summary>
    private bool _loadingSheet;
    /// <summary>
    /// The sheet whose number is now in StudentIdBox. ShowSelectedSheet compares against it to
    /// avoid overwriting text being typed for the same sheet.
    /// </summary>
    private string? _shownSheetId;

    private OmrTemplate Tpl => _session.Template.Template;

    public string Folder => _session.Folder;

    /// <summary>
    /// Wires the viewer, keyboard, licence and window-lifetime events. Scanner loading and the
    /// first Refresh wait for Loaded.
    /// </summary>
    public ExamWindow(ExamSession session)
    {
        InitializeComponent();
        _session = session;
        // An exam that already holds sheets was graded under its scheme, so
        // the scheme counts as confirmed.
        if (!session.Exam.Scheme.Confirmed && session.Exam.Sheets.Count > 0)
            session.Exam.Scheme.Confirmed = true;
        ExamTitle.Text = session.Exam.Name;
        Title = session.Exam.Name + " — " + App.ProductName;
        UpdateSubtitle();

        // A click on a bubble in the viewer becomes a manual override through Sheet_OptionClicked.
        Viewer.Sheet.OptionClicked += Sheet_OptionClicked;
        KeyDown += (_, e) =>
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+S does not save.
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                SaveEdits_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
        };

        // The caps decide which sheets the print is allowed to show, so they
        // must be current before anything below reads _session.Withheld.
        ReloadFreeSheets();
        // OnLicenseChanged posts its work to the Dispatcher, so the handler does not touch
        // controls on the raising thread.
        LicenseService.Default.Changed += OnLicenseChanged;
        // The monitor's callback syncs quietly only when nothing runs and no sheet differs from
        // its kept state; otherwise it returns a finished task, so a background check never
        // regrades under unsaved edits.
        LicenseMonitor.RegisterOpenExam(_session.Folder, () =>
            !_busy && ChangedSheetCount() == 0
                ? SyncFreeSheetsAsync(quiet: true)
                : Task.CompletedTask);

        // The window handle passed to the scanner service exists only once the window is shown, so
        // scanner loading waits for Loaded.
        Loaded += (_, _) =>
        {
            LoadScanners();
            Refresh();
            // Bring the free sheets up to date as soon as the exam opens.
            if (_session.Exam.Sheets.Any(s => s.Free is not null))
                SyncFreeSheetsAsync(quiet: true);
        };
        // Closing can be cancelled twice: once if an operation is running and the teacher
        // declines, and once if ResolveUnsaved returns false.
        Closing += (_, e) =>
        {
            if (_busy && !Ui.Confirm(this, "ما زالت أوراق قيد المعالجة. إغلاق النافذة الآن؟"))
            {
                e.Cancel = true;
                return;
            }
            if (!ResolveUnsaved()) { e.Cancel = true; return; }
            // Whatever is still in memory is written before the window goes.
            _session.Save();
        };
        // Unsubscribes and unregisters so the licence service and monitor stop calling into a
        // closed window, then releases the scanner and the session.
        Closed += (_, _) =>
        {
            LicenseService.Default.Changed -= OnLicenseChanged;
            LicenseMonitor.UnregisterOpenExam(_session.Folder);
            _scanner?.Dispose();
            _session.Dispose();
        };
    }

    /// <summary>
    /// The last graded results from Refresh. BuildOverlays and ReviewItems look them up by sheet
    /// id, and the export handlers treat an empty list as nothing to export.
    /// </summary>
    private IReadOnlyList<StudentResult> _results = [];

    // A teacher's manual change of a sheet's role or marks is held here until
    // «حفظ تعديلاتي» writes it through; «إلغاء التعديلات» puts it back. Each
    // sheet keeps the state it had when it first changed in the session.
    private readonly Dictionary<string, (SheetRole Role, bool Locked, string? Manual, Dictionary<string, int[]> Overrides)>
        _unsaved = [];
    /// <summary>
    /// Summary of the last finished operation; Refresh puts it on the first status line, and
    /// SetBusy(true) clears it.
    /// </summary>
    private string _lastAction = "";

    /// <summary>
    /// Shows the template name and either the roster's student count or a not-uploaded note;
    /// Refresh calls it after every roster import.
    /// </summary>
    private void UpdateSubtitle()
    {
        var roster = _session.Roster;
        ExamSubtitle.Text = "القالب: " + Tpl.Name + " · قائمة الطلاب: "
            + (roster is not null ? $"{roster.Students.Count} طالبًا" : "لم تُرفع بعد");
    }

    /// <summary>
    /// A one-line text file under the app root that holds the name of the last device used for a
    /// successful scan check.
    /// </summary>
    private static string LastScannerFile => Path.Combine(AppPaths.Default.Root, "آخر سكنر.txt");

    /// <summary>
    /// Rebuilds the device list, preferring the current selection, else the remembered device. For
    /// example, if the remembered name is not in the new list, IndexOf gives -1, so Math.Max picks
    /// index 0.
    /// </summary>
    private void LoadScanners()
    {
        // Keep whatever is selected now when «🔄» reads the list again, so a
        // changed list does not switch devices mid-exam.
        var wanted = ScannerBox.SelectedItem as string ?? ReadLastScanner();
        try
        {
            // Without a TWAIN driver the combo holds a single placeholder string. Scan_Click then
            // refuses it because it is not among the listed devices.
            if (!ScannerService.IsTwainInstalled)
            {
                ScannerBox.ItemsSource = new[] { "لا يوجد تعريف سكنر (TWAIN)" };
                ScannerBox.SelectedIndex = 0;
                return;
            }
            // The previous service is disposed before a new one is created on this window's
            // handle.
            _scanner?.Dispose();
            _scanner = new ScannerService(new WindowInteropHelper(this).Handle);
            var scanners = _scanner.GetScanners();
            // An empty device list is replaced by one placeholder entry, so the combo never shows
            // blank.
            ScannerBox.ItemsSource = scanners.Count > 0 ? scanners : ["لا يوجد سكنر متصل"];
            ScannerBox.SelectedIndex = Math.Max(0, scanners.ToList().IndexOf(wanted));
        }
        catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException or BadImageFormatException)
        {
            // These three exception types cover a driver library that is missing or cannot be
            // loaded in this process. The combo gets a placeholder, and the exception text goes to
            // the status bar.
            ScannerBox.ItemsSource = new[] { "تعذّر الوصول للسكنر" };
            ScannerBox.SelectedIndex = 0;
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Ignored while busy so the scanner service is not replaced mid-scan.
    /// </summary>
    private void RefreshScanners_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        LoadScanners();
        // A missing TWAIN x64 driver fails here as quietly as in LoadScanners,
        // so the refresh must say what it found.
        IReadOnlyList<string> found = [];
        // Asks for the list a second time only to report it; an InvalidOperationException leaves
        // it empty, so the install hint is shown.
        try { if (ScannerService.IsTwainInstalled && _scanner is not null) found = _scanner.GetScanners(); }
        catch (InvalidOperationException) { }
        StatusText.Text = found.Count > 0
            ? "السكنرات: " + string.Join("، ", found)
            : "لم يظهر سكنر. ثبّت تعريفه بنسخة 64-بت (TWAIN x64) من موقع الشركة، ثم اضغط 🔄.";
    }

    /// <summary>
    /// Any missing or unreadable file yields an empty name, which LoadScanners simply fails to find
    /// and falls back to the first device.
    /// </summary>
    private static string ReadLastScanner()
    {
        try { return File.Exists(LastScannerFile) ? File.ReadAllText(LastScannerFile).Trim() : ""; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>
    /// Failing to remember the device is ignored; it only affects the next preselection.
    /// </summary>
    private static void SaveLastScanner(string name)
    {
        try { File.WriteAllText(LastScannerFile, name); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Guards run in order: not busy, unsaved edits resolved, roster and scheme ready, and the
    /// selected name found in a fresh device list.
    /// </summary>
    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!ResolveUnsaved() || !EnsureReadyToScan()) return;
        // Checking the name against a fresh list stops a placeholder entry or an unplugged device,
        // and shows driver instructions instead.
        if (_scanner is null || ScannerBox.SelectedItem is not string name
            || !_scanner.GetScanners().Contains(name))
        {
            Ui.Info(this, "لم يُعثر على سكنر متصل عبر TWAIN.\n\n" +
                "• البرنامج يحتاج تعريف السكنر بنسخة 64-بت (TWAIN x64) من موقع الشركة، ثم أعد فتح الاختبار.\n" +
                "   مثال: سكنر Fujitsu/Ricoh (fi-7160 وأمثاله) ← «PaperStream IP (TWAIN x64)».\n" +
                "   سكنر HP ← تعريف السكنر الكامل من موقع HP.\n" +
                "• أو امسح الأوراق ببرنامج السكنر (PaperStream Capture أو HP Scan) بدقة 300 رمادي، واحفظها في مجلد،\n" +
                "   ثم استعمل «استيراد أوراق ممسوحة».");
            return;
        }
        // The name is remembered only after it passed the device check.
        SaveLastScanner(name);

        // The free-sheet mark is taken once before scanning and handed to every AddPage of this
        // run; a non-null mark also triggers a visible sync at the end.
        var free = LicenseService.Default.MarkForNewSheets();

        // Index 0 gives 200, index 2 gives 400, and anything else, including no selection (-1),
        // gives 300.
        var settings = new ScanSettings(
            Dpi: DpiBox.SelectedIndex switch { 0 => 200, 2 => 400, _ => 300 },
            Grayscale: true,
            Duplex: DuplexBox.IsChecked == true,
            ShowScannerWindow: ScannerUiBox.IsChecked == true);
        var pending = new List<Task>();
        var received = 0;
        var done = 0;
        // Orders are reserved from here, so a page's order depends on arrival, not on finishing
        // time. For example, with firstOrder 12 the third page gets 14.
        var firstOrder = _session.NextOrder();
        // Runs before the first AddPage of this scan; ReplacementNote reads _session.Replacements
        // and AlreadyPresent once the scan ends.
        _session.ResetReplacements();
        SetBusy(true, "جارٍ المسح…");
        try
        {
            var pages = await _scanner.ScanAsync(name, settings, gray =>
            {
                // order is computed before received is incremented, so the first page gets
                // firstOrder, while n is the 1-based number shown in its name.
                var order = firstOrder + received;
                var n = ++received;
                // Sheets trickle off the feeder one at a time; recognizing each
                // one immediately keeps the teacher ahead of the scanner.
                pending.Add(Task.Run(() =>
                {
                    // The grayscale image is disposed once AddPage returns or throws.
                    using (gray)
                        _session.AddPage(gray, $"مسح {DateTime.Now:HH:mm} — ورقة {n}", order, free);
                    // Pages finish on thread-pool threads, so the counter is incremented
                    // atomically.
                    var d = Interlocked.Increment(ref done);
                    // InvokeAsync only posts the status update, so recognition threads do not wait
                    // for the UI thread.
                    Dispatcher.InvokeAsync(() => StatusText.Text = $"مُسحت {received} ورقة، وصُحّحت {d}…");
                }));
            }).ConfigureAwait(true);
            // Waits for every page's recognition before reporting the page count from ScanAsync.
            await Task.WhenAll(pending);
            _lastAction = $"انتهى المسح: {pages} ورقة.{ReplacementNote()}";
        }
        catch (InvalidOperationException ex)
        {
            // On a scanner error, pages already handed off are still awaited, so the grading in
            // finally includes them.
            await Task.WhenAll(pending);
            Ui.Error(this, ex.Message);
        }
        finally
        {
            // The finally block runs after success or failure: it regrades, saves the pages that
            // made it, unlocks the window and rebuilds the view.
            _session.Grade();
            _session.Save();
            SetBusy(false);
            Refresh();
            // A free-limited scan reports the sheets it may show.
            if (free is not null) _ = SyncFreeSheetsAsync(quiet: false);
        }
    }

    /// <summary>
    /// The import takes the same guards as scanning. It also rechecks the licence after the file
    /// dialog, because the dialog can stay open for a long time.
    /// </summary>
    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!ResolveUnsaved() || !EnsureReadyToScan()) return;
        var dlg = new OpenFileDialog
        {
            Multiselect = true,
            Title = "اختر الأوراق الممسوحة (ورقة المعلم أولًا)",
            Filter = "أوراق ممسوحة|*.pdf;*.tif;*.tiff;*.png;*.jpg;*.jpeg;*.bmp|كل الملفات|*.*",
        };
        // The cap is measured before the first file is read, so one large import
        // can neither walk past it nor consume it twice.
        var free = LicenseService.Default.MarkForNewSheets();
        // Cancelling the dialog returns after the free mark was already taken; nothing is imported
        // with it.
        if (dlg.ShowDialog(this) != true) return;
        // The licence may have changed while the dialog was open.
        switch (LicenseService.Default.Current().Mode)
        {
            // A signed-out account gets the sign-in prompt, and the import stops before any file
            // is read.
            case LicenseMode.None:
                LicenseGate.RequireSignIn(this,
                    "خرجت من حسابك أثناء اختيار الملفات. سجّل الدخول، ثم استورد الأوراق.");
                return;
            case LicenseMode.UpdateRequired:
                Ui.Info(this,
                    "هذا الإصدار من البرنامج قديم ولا يستورد أوراقًا حتى يُحدَّث. أغلق البرنامج وافتحه وأنت متصل بالإنترنت فيتحدّث تلقائيًّا.");
                return;
        }

        // Pages are numbered in this order, so names are sorted case-insensitively by the current
        // culture rather than in dialog order.
        var files = dlg.FileNames.OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase).ToList();
        await ImportFilesAsync(files, free);
    }

    /// <summary>
    /// Loads all files first, then grades pages in parallel with orders fixed in load order. As
    /// with scanning, finally always grades, saves, unlocks and refreshes.
    /// </summary>
    private async Task ImportFilesAsync(List<string> files, FreeScan? free)
    {
        _session.ResetReplacements();
        SetBusy(true, "جارٍ قراءة الأوراق…");
        var done = 0;
        var failed = 0;
        try
        {
            // Orders follow load order. For example, with firstOrder 5, a 3-page PDF followed by a
            // 2-page TIFF gets 5, 6, 7 and then 8, 9.
            var firstOrder = _session.NextOrder();
            await Task.Run(async () =>
            {
                // Loading is the expensive part (a PDF of 60 pages), so the files
                // are read first to know the total, and then several pages are
                // graded at a time. Order numbers are fixed up front so that
                // scanning later keeps going from the right place no matter which
                // page finishes first.
                var pages = new List<(ScannedPage Page, int Order)>();
                // A file that fails with one of the three caught exception types is counted and
                // skipped; pages of the other files still import.
                foreach (var file in files)
                {
                    try
                    {
                        foreach (var p in ImageLoader.LoadPages(file))
                            pages.Add((p, firstOrder + pages.Count));
                    }
                    catch (Exception ex) when (ex is InvalidDataException or IOException or OpenCvSharp.OpenCVException)
                    {
                        Interlocked.Increment(ref failed);
                    }
                }
                var total = pages.Count;
                // Dispatcher.Invoke waits until the bar is set up. The maximum is at least 1, so
                // an import where no file opened still has a valid range.
                Dispatcher.Invoke(() => { Progress.Maximum = Math.Max(total, 1); Progress.Value = 0; });

                // Half the logical processors, kept between 1 and 4. For example, 2 cores give 1,
                // 6 give 3, and 16 give 8, which is clamped to 4.
                var parallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
                await Parallel.ForEachAsync(pages, new ParallelOptions { MaxDegreeOfParallelism = parallelism }, (item, _) =>
                {
                    // Each page is disposed right after AddPage, so at most one image per worker
                    // stays in use beyond the loaded list.
                    using (item.Page)
                        _session.AddPage(item.Page.Gray, item.Page.DisplayName, item.Order, free);
                    var d = Interlocked.Increment(ref done);
                    Dispatcher.InvokeAsync(() => { Progress.Value = d; StatusText.Text = $"قُرئت {d} من {total} ورقة…"; });
                    // The body is synchronous, so a finished ValueTask is returned.
                    return ValueTask.CompletedTask;
                });
            }).ConfigureAwait(true);
            // For example, 40 pages with 2 failed files gives the 40 count plus the two-files
            // wording from Files(2), followed by any replacement note.
            _lastAction = $"تم: {done} ورقة" + (failed > 0 ? $"، وتعذّر فتح {Files(failed)} فلم تُضف أوراقها." : ".") + ReplacementNote();
        }
        finally
        {
            _session.Grade();
            _session.Save();
            SetBusy(false);
            Refresh();
            if (free is not null) _ = SyncFreeSheetsAsync(quiet: false);
        }
    }

    // -------------------------------------------------- licence changes -----
    // A licence change must show up without closing and reopening the exam.
    private void ReloadFreeSheets()
        => _session.FreeSheets = LicenseService.Default.ViewFor(_session.Folder, _session.Exam);

    /// <summary>
    /// The reload runs on the UI thread; while an operation is running, the view is left to that
    /// operation's own final Refresh.
    /// </summary>
    private void OnLicenseChanged() => Dispatcher.InvokeAsync(() =>
    {
        ReloadFreeSheets();
        if (!_busy) Refresh();
    });

    /// <summary>
    /// Syncs the exam's free sheets with the account and shows the ones that
    /// may now be printed.
    /// </summary>
    private async Task SyncFreeSheetsAsync(bool quiet)
    {
        // Sends the folder, exam uid, count key and the session's sheet snapshot; the result tells
        // how many sheets became visible and any problem text.
        var result = await LicenseService.Default.SyncExamAsync(_session.Folder,
            _session.Exam.Uid, _session.Exam.CountKey, _session.SheetsSnapshot());
        // The caps are reloaded even while busy, so the operation's final Refresh already uses
        // them.
        ReloadFreeSheets();
        if (_busy) return; // the running operation refreshes when it finishes
        Refresh();
        // Appended after Refresh has rewritten the status line, so the note survives it.
        if (result.Shown > 0) StatusText.Text += $" · ✓ ظهرت درجات {result.Shown} ورقة بعد التحقق.";
        // quiet suppresses only the problem dialog; the reload, refresh and visible-count note
        // still happen.
        if (!quiet && result.Problem is { Length: > 0 })
            Ui.Info(this, "تعذّر التحقق من الأوراق المجانية:\n" + result.Problem);
    }

    /// <summary>True when any sheet of this exam came from the free allowance.</summary>
    private bool HasFreeSheets
        => _session.Exam.Sheets.Any(s => s.Free is not null);

    /// <summary>
    /// How many sheets in this exam are withheld from the results, and why.
    /// Empty when nothing is withheld.
    /// </summary>
    private (int Count, string Note) WithheldNote()
    {
        // Groups the withheld sheets by reason. For example, two sheets with one reason and one
        // with another give the total 3 and two bullet lines, "• 2" and "• 1", each with its
        // remedy.
        var n = _session.Withheld.Count;
        if (n == 0) return (0, "");
        var reasons = _session.Withheld.Values
            .GroupBy(a => a)
            .Select(g => $"• {g.Count()}: {FreeSheetView.Remedy(g.Key)}");
        return (n, $"{n} ورقة لن تظهر درجاتها في الملف (السبب في عمود «الحالة»):\n{string.Join("\n", reasons)}");
    }

    /// <summary>
    /// Empty when both counters are zero, so it can be appended to any summary as is.
    /// </summary>
    private string ReplacementNote()
        => (_session.Replacements > 0 ? $" واستُبدلت {_session.Replacements} ورقة مُسحت سابقًا لنفس الطلاب." : "")
           + (_session.AlreadyPresent > 0 ? $" وتُركت {_session.AlreadyPresent} ورقة لأنها موجودة في الاختبار بالصورة نفسها." : "");

    /// <summary>
    /// Chooses the Arabic wording by count: 1 and 2 have their own words, counts up to 10
    /// (including 0) take the third form, and larger counts take the last. For example, 7 uses the
    /// third branch and 12 the last.
    /// </summary>
    private static string Files(int n) => n switch { 1 => "ملف واحد", 2 => "ملفين", <= 10 => $"{n} ملفات", _ => $"{n} ملفًّا" };

    // --------------------------------------- the three setup steps, in order -
    // Roster first, then the scheme, then scanning the key sheet.
    private bool RosterDone => _session.Roster is not null;
    /// <summary>
    /// True once the scheme dialog confirmed it, or when the constructor found the exam already has
    /// sheets.
    /// </summary>
    private bool SchemeDone => _session.Exam.Scheme.Confirmed;

    /// <summary>
    /// Updates both step labels and dims the scan buttons. Only the opacity changes, so a click
    /// still reaches EnsureReadyToScan, which guides the teacher.
    /// </summary>
    private void UpdateSteps()
    {
        var good = Brushes.SeaGreen;
        var todo = Brushes.DarkOrange;
        RosterState.Text = RosterDone ? $"✓ {_session.Roster!.Students.Count} طالبًا" : "← ابدأ من هنا";
        RosterState.Foreground = RosterDone ? good : todo;
        var planned = _session.Grader.PlannedTotal();
        // The planned total is shown only when PlannedTotal returns a value. Without a roster, the
        // scheme hint drops its arrow because the roster comes first.
        SchemeState.Text = SchemeDone ? $"✓{(planned is { } p ? $" المجموع {Grader.FormatNumber(p)}" : "")}" : (RosterDone ? "← مطلوب قبل المسح" : "مطلوب قبل المسح");
        SchemeState.Foreground = SchemeDone ? good : todo;
        var ready = RosterDone && SchemeDone;
        ScanButton.Opacity = ImportButton.Opacity = ready ? 1 : 0.55;
    }

    /// <summary>
    /// A teacher without the roster, or with a scheme still unconfirmed, is
    /// walked through the missing step first instead of scanning.
    /// </summary>
    private bool EnsureReadyToScan()
    {
        // The licence gate comes first. The method returns true only when both steps are done;
        // otherwise it opens the first missing step and returns false, so the teacher presses scan
        // again afterwards.
        if (!LicenseGate.AllowScan(this)) return false;
        if (RosterDone && SchemeDone) return true;
        var missing = new List<string>();
        if (!RosterDone) missing.Add("١) ارفع قائمة الطلاب (ملف «Excel الطلاب» من البوابة)");
        if (!SchemeDone) missing.Add("٢) وزّع الدرجات (عدد أسئلة كل قسم ودرجة السؤال)");
        if (!Ui.Confirm(this, "قبل المسح:\n" + string.Join("\n", missing) + "\n\nنبدأ بها الآن؟"))
            return false;
        // Only one step is opened per click: the roster if it is missing, otherwise the scheme.
        if (!RosterDone) Roster_Click(this, new RoutedEventArgs());
        else Scheme_Click(this, new RoutedEventArgs());
        return false;
    }

    /// <summary>
    /// Enters or leaves the busy state that blocks editing and the scan buttons; text replaces the
    /// status only when given.
    /// </summary>
    private void SetBusy(bool busy, string? text = null)
    {
        // A finished operation's leftover message must not greet the next one.
        if (busy) _lastAction = "";
        _busy = busy;
        Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Only a status text containing the scanning word gets an indeterminate bar, because a
        // scan's page count is unknown; imports and rereads set a real maximum.
        Progress.IsIndeterminate = busy && text?.Contains("المسح") == true;
        ScanButton.IsEnabled = ImportButton.IsEnabled = !busy;
        if (text is not null) StatusText.Text = text;
    }

    // --------------------------------------------------------------- grades --

    private void Refresh()
    {
        // Rows are rebuilt as new objects, so the selection is carried by sheet id.
        var selectedId = (SheetsGrid.SelectedItem as SheetRow)?.Sheet.Id;
        // Grading reruns on every refresh, so any override, role or number change shows at once.
        _results = _session.Grade();
        var withheld = _session.Withheld;
        var byId = _results.ToDictionary(r => r.Sheet.Id);
        var grader = _session.Grader;

        // Rows follow sheet Order. Key sheets, ignored sheets, withheld sheets and graded students
        // each get their own row shape.
        var rows = _session.Exam.Sheets.OrderBy(s => s.Order).Select(s =>
        {
            var name = _session.Roster?.Find(s.StudentId)?.Name ?? "";
            var version = grader.VersionOf(s) ?? "";

            var review = s.PendingReviewCount;
            // A key row carries its pending review count, so NextReview_Click can stop at a key
            // with undecided marks.
            if (s.Role == SheetRole.Key)
                return new SheetRow(s, s.Order, "مفتاح الإجابة", "", "ورقة المعلم", version, "", "", "",
                    review > 0 ? review.ToString() : "", "", IsKey: true, NeedsReview: false, IsIgnored: false);
            if (s.Role == SheetRole.Ignored)
                return new SheetRow(s, s.Order, s.Reading.IsBlankPage ? "صفحة فارغة" : "مستبعدة",
                    s.StudentId, name, version, "", "", "", "", "", false, NeedsReview: false, IsIgnored: true);

            byId.TryGetValue(s.Id, out var r);
            // A withheld sheet still shows its number so the teacher can fix
            // it; only the score is hidden.
            var free = withheld.GetValueOrDefault(s.Id);
            // A sheet absent from Withheld yields the default SheetAccess and is treated as not
            // withheld; any other value hides the score behind the lock sign.
            if (free != default)
                return new SheetRow(s, s.Order, "طالب", s.StudentId, name, version, "🔒", "", "",
                    review > 0 ? review.ToString() : "", FreeSheetView.Describe(free), false, NeedsReview: free == SheetAccess.NeedsSubscription, false);

            // A graded sheet with no answers at all is flagged for review, just like one with
            // undecided marks.
            var blank = r is not null && r.IsBlank;
            return new SheetRow(s, s.Order, "طالب", s.StudentId, name, version,
                r is null ? "" : Grader.FormatNumber(r.Total),
                r is null ? "" : Grader.FormatNumber(r.Max),
                r is null ? "" : r.Percent.ToString("0.#"),
                review > 0 ? review.ToString() : "",
                r is null ? "" : (blank ? "بلا إجابات" : ExcelExporter.StatusText(r.Status)),
                IsKey: false, NeedsReview: review > 0 || blank, IsIgnored: false)
            {
                // The unanswered count is shown only when it is above zero.
                Unanswered = r is not null && r.UnansweredCount > 0 ? r.UnansweredCount.ToString() : "",
            };
        }).ToList();
        SheetsGrid.ItemsSource = rows;

        // The previously selected sheet is found again by id. On the first load (no selection) the
        // first row is taken, while a selected sheet that no longer exists leaves nothing
        // selected.
        var previous = rows.FirstOrDefault(row => row.Sheet.Id == selectedId) ?? (rows.Count > 0 && selectedId is null ? rows[0] : null);
        SheetsGrid.SelectedItem = previous;

        // The average is taken only over results with Present or Cheat status.
        var graded = _results.Where(r => r.Status is StudentStatus.Present or StudentStatus.Cheat).ToList();
        var keys = _session.Exam.Sheets.Count(s => s.Role == SheetRole.Key);
        var needReview = _session.Exam.Sheets.Count(s => s.Role != SheetRole.Ignored && s.PendingReviewCount > 0);
        // Counts every student-role sheet, withheld ones included; when any are withheld, the
        // number with visible grades (_results.Count) follows in brackets.
        var pending = _session.Exam.Sheets.Count(s => s.Role == SheetRole.Student);
        var lockedNote = string.Join("\n", withheld.Values.GroupBy(a => a).Select(g => $"🔒 {g.Count()} ورقة: {FreeSheetView.Remedy(g.Key)}"));
        // While an operation runs, its progress text is kept; otherwise the status shows setup
        // guidance for an empty exam, or the last action, counts, average, review state and lock
        // reasons.
        if (!_busy)
            StatusText.Text = _session.Exam.Sheets.Count == 0
                ? (RosterDone && SchemeDone ? "جاهز للمسح: ضع ورقة المعلم (مفتاح الإجابة) أولًا ثم أوراق الطلاب." : "الخطوات بالترتيب: ١) قائمة الطلاب ← ٢) توزيع الدرجات ← ٣) المسح: ورقة المعلم أولًا ثم أوراق الطلاب.")
                : ((_lastAction.Length > 0 ? _lastAction + "\n" : "")
                   + $"الأوراق: {_session.Exam.Sheets.Count} · المفاتيح: {keys} · الطلاب: {pending}{(withheld.Count > 0 ? $" (الظاهرة درجاتهم {_results.Count})" : "")}" + (graded.Count > 0 ? $" · المتوسط: {graded.Average(r => r.Percent):0.#}٪" : "")
                   + (needReview > 0 ? $" · ⚠ {needReview} ورقة تحتاج مراجعة" : " · ✓ لا شيء يحتاج مراجعة")
                   + (lockedNote.Length > 0 ? "\n" + lockedNote : ""));

        UpdateSubtitle();
        UpdateSteps();
        UpdateUnsavedIndicator();
        ShowSelectedSheet();
    }

    private void SheetsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowSelectedSheet();

    // ------------------------------------------------------------- the sheet --

    private void ShowSelectedSheet()
    {
        // With no selected row, the viewer, header and review list are cleared.
        if (SheetsGrid.SelectedItem is not SheetRow row)
        {
            Viewer.Sheet.Show(null, null, [], null);
            SheetHeader.Text = "";
            ReviewList.ItemsSource = null;
            return;
        }
        var sheet = row.Sheet;
        _loadingSheet = true;
        // The combo index is the enum value, so RoleBox items must stay in SheetRole order;
        // _loadingSheet keeps this write from counting as an edit.
        RoleBox.SelectedIndex = (int)sheet.Role;
        // Refreshing must not clobber a number the teacher is typing.
        if (!(sheet.Id == _shownSheetId && StudentIdBox.IsKeyboardFocusWithin))
            StudentIdBox.Text = sheet.StudentId;
        _shownSheetId = sheet.Id;
        _loadingSheet = false;

        var reading = sheet.Reading;
        SheetHeader.Text = $"ورقة {sheet.Order}: {sheet.SourceName}"
            + (reading.Aligned ? $" · دقة المطابقة {reading.AlignmentScore:0.00}" : " · ✗ لم تُطابق على القالب")
            + (reading.Barcode is null ? " · الباركود لم يُقرأ" : " · الباركود " + reading.Barcode)
            + (row.Name != "" ? " · " + row.Name : "")
            + (_session.Withheld.TryGetValue(sheet.Id, out var why) ? " · 🔒 " + FreeSheetView.Describe(why) : "");

        // The image is loaded from the session's path for this sheet each time a sheet is shown.
        var image = Ui.LoadBitmap(_session.ImagePath(sheet));
        // An unaligned sheet is shown without template or overlays, because its bubble positions
        // are unknown; only the review notes explain it.
        if (!reading.Aligned)
        {
            Viewer.Sheet.Show(image, null, [], null);
            ReviewList.ItemsSource = ReviewItems(sheet);
            return;
        }

        // Offsets per section and question let the viewer place the template where this sheet's
        // reading found each question.
        var offsets = sheet.Reading.Questions.ToDictionary(q => (q.SectionId, q.QuestionIndex), q => (q.Dx, q.Dy));
        Viewer.Sheet.Show(image, Tpl, BuildOverlays(sheet), offsets);
        ReviewList.ItemsSource = ReviewItems(sheet);
    }

    /// <summary>
    /// Builds the shapes drawn over the sheet: the marks read, right and wrong answers, the key's
    /// answer to wrong questions, unanswered questions and doubtful bubbles.
    /// </summary>
    private List<Overlay> BuildOverlays(ExamSheet sheet)
    {
        var overlays = new List<Overlay>();
        // The sheet's result from the last Refresh, or null for keys, ignored sheets and sheets
        // without a result.
        var result = _results.FirstOrDefault(x => x.Sheet.Id == sheet.Id);
        var withheld = _session.Withheld.ContainsKey(sheet.Id);
        // The key this student's version was graded against, else the first key.
        var key = sheet.Role == SheetRole.Student && result is not null
            ? _session.Grader.Keys(_session.Exam.Sheets).FirstOrDefault(k => k.Version == result.Version)
              ?? _session.Grader.Keys(_session.Exam.Sheets).FirstOrDefault()
            : null;
        foreach (var section in Tpl.Sections)
        {
            for (var qi = 0; qi < section.Questions.Count; qi++)
            {
                var q = section.Questions[qi];
                var selected = sheet.Selected(section.Id, qi);
                var status = sheet.Status(section.Id, qi);
                var qr = result?.Questions.FirstOrDefault(x => x.SectionId == section.Id && x.QuestionIndex == qi);
                var read = sheet.Reading.Find(section.Id, qi);
                foreach (var oi in selected)
                {
                    // Precedence: a key sheet's marks are Key, a teacher-score section gets
                    // Teacher, then a graded choice is Correct or Wrong. Without a graded result,
                    // a withheld sheet's marks are Plain, and all others are Selected.
                    var kind = sheet.Role == SheetRole.Key ? OverlayKind.Key
                        : section.IsTeacherScore ? OverlayKind.Teacher
                        : section.IsChoice && qr?.Graded == true ? (qr.IsCorrect ? OverlayKind.Correct : OverlayKind.Wrong)
                        : withheld ? OverlayKind.Plain
                        : OverlayKind.Selected;
                    overlays.Add(new Overlay(BoxOf(oi), kind));
                }
                // An unanswered question on a student sheet gets one box that is the union of all
                // its option boxes.
                if (qr?.Unanswered == true && sheet.Role == SheetRole.Student)
                    overlays.Add(new Overlay(BoxPt.Union(Enumerable.Range(0, q.Options.Count).Select(BoxOf))
                        , OverlayKind.Unanswered));
                // The key's answer to a wrong choice question.
                if (section.IsChoice && key is not null && qr?.Graded == true && !qr.IsCorrect)
                    foreach (var ci in key.Correct(section.Id, qi))
                        overlays.Add(new Overlay(BoxOf(ci), OverlayKind.ShouldBe));
                // Where the reader could not decide, circle every bubble with at
                // least a weak fill so the teacher sees what to decide.
                if (status is MarkStatus.Doubtful or MarkStatus.Multiple)
                {
                    // Bubbles whose fill reaches the weak-fill threshold are circled. Without a
                    // reading for the question, the current selection is used instead.
                    IReadOnlyList<int> marked = read is not null
                        ? Enumerable.Range(0, read.Fills.Count).Where(i => read.Fills[i] >= RecognitionSettings.Default.WeakFill).ToList()
                        : selected;
                    foreach (var oi in marked)
                        overlays.Add(new Overlay(BoxOf(oi), OverlayKind.Review));
                }

                // The option's box, moved by the offset the reading found on this
                // sheet, so it is circled where the bubble actually is.
                BoxPt BoxOf(int oi)
                {
                    // With no reading for this question, the template box is used unmoved.
                    if (read is null) return q.Options[oi].Box;
                    var box = q.Options[oi].Box;
                    // The template position plus the reading's offset. For example, a box at X 120
                    // with Dx 3 is drawn at 123.
                    box.X = q.Options[oi].Box.X + read.Dx;
                    box.Y = q.Options[oi].Box.Y + read.Dy;
                    return box;
                }
            }
        }
        return overlays;
    }

    /// <summary>The notes shown under a sheet: what to do about each question the
    /// reader could not decide, and why the whole sheet may not align.</summary>
    private List<string> ReviewItems(ExamSheet sheet)
    {
        // Sheet-level problems come first, then reader warnings not already covered, then each
        // undecided question, then the unanswered ones. A single all-clear line appears when there
        // are none.
        var items = new List<string>();
        if (sheet.Reading.IsBlankPage)
            items.Add("⬜ صفحة فارغة: يبدو أن ظهر الورقة هو الذي مُسح، فاستُبعدت تلقائيًّا. اقلب الرزمة وأعد مسحها.");
        else if (!sheet.Reading.Aligned)
        {
            // A layout-mismatch warning already says why the sheet did not align, so it is shown
            // as is instead of the generic text.
            var why = sheet.Reading.Warnings.FirstOrDefault(w => w.StartsWith(SheetReader.LayoutMismatchWarning));
            items.Add(why is not null
                ? "✗ " + why
                : "✗ الورقة لم تُطابق على القالب: تأكد أنها من نفس شكل الورقة، أو استبعدها.");
        }
        if (sheet.Role == SheetRole.Student && string.IsNullOrEmpty(sheet.StudentId))
            items.Add("✎ رقم الطالب لم يُقرأ من الباركود: اكتبه في خانة «رقم الطالب».");
        // Warnings about the barcode, blank pages and failed alignment are skipped here because
        // the lines above already report them.
        foreach (var w in sheet.Reading.Warnings.Where(w => !w.Contains("الباركود") && !w.Contains("صفحة فارغة") && !w.Contains("تعذّرت مطابقة") && !w.StartsWith(SheetReader.LayoutMismatchWarning)))
            items.Add("ℹ " + w);
        var sections = Tpl.Sections.ToDictionary(s => s.Id);
        // A question drops out of this list as soon as the teacher has set an override for it,
        // even if the reading still marks it for review.
        var missed = sheet.Reading.Questions.Where(q => q.NeedsReview && !sheet.Overrides.ContainsKey(ExamSheet.Key(q.SectionId, q.QuestionIndex))).ToList();
        foreach (var q in missed)
        {
            var section = sections[q.SectionId];
            // The labels read for the question, joined with "+", for example "A+C"; empty when
            // nothing was read.
            var chosen = string.Join("+", q.Selected.Select(i => section.Questions[q.QuestionIndex].Options[i].Label));
            // The two kinds need different decisions: a crossed-out answer has
            // to be counted by the reader, a half-filled one has to be re-marked.
            var cause = q.Status == MarkStatus.Multiple ? "أكثر من تظليل" : "تظليل خفيف أو أثر ممحاة";
            items.Add($"🟠 {section.Title} — سؤال {q.QuestionName}: {cause} (القراءة: {chosen})");
        }
        // Unanswered questions are grouped by section, so one line names each section title with
        // its question names.
        if (ResultBySheet(sheet) is { } sr && sr.UnansweredCount > 0)
        {
            var groups = sr.Questions.Where(q => q.Unanswered)
                .GroupBy(q => q.SectionId)
                .Select(g => sections[g.Key].Title + " " + string.Join("، ", g.Select(q => q.Name)));
            items.Add($"◻ لم يظلّل ({sr.UnansweredCount}): {string.Join(" · ", groups)}");
        }
        if (items.Count == 0) items.Add("✓ لا شيء يحتاج مراجعة في هذه الورقة.");
        return items;

        // Looks up the sheet's result from the last Refresh.
        StudentResult? ResultBySheet(ExamSheet s) => _results.FirstOrDefault(r => r.Sheet.Id == s.Id);
    }

    /// <summary>The teacher's correction of a question from a click on the
    /// sheet: Clear empties the answer, Toggle adds or removes the clicked
    /// bubble, and otherwise the clicked bubble becomes the only answer.</summary>
    private void Sheet_OptionClicked(object? sender, OptionClick click)
    {
        // Clicks are ignored while an operation runs, and when no row is selected.
        if (_busy) return; // the grading is about to replace these sheets
        if (SheetsGrid.SelectedItem is not SheetRow row) return;
        var sheet = row.Sheet;
        var current = sheet.Selected(click.SectionId, click.QuestionIndex).ToList();
        // For example, with current [1,3], toggling 3 gives [1] and toggling 2 gives [1,2,3]; a
        // plain click on 2 gives [2], and Clear gives an empty array.
        var next = click.Clear ? Array.Empty<int>()
            : click.Toggle ? (current.Contains(click.OptionIndex) ? current.Where(i => i != click.OptionIndex)
                : current.Append(click.OptionIndex)).Order().ToArray()
            : [click.OptionIndex];
        // The sheet's state is kept before the first change, so undo can restore it.
        BeginEdit(sheet);
        // The override replaces the reading for this question, and Refresh regrades at once.
        sheet.Overrides[ExamSheet.Key(click.SectionId, click.QuestionIndex)] = next;
        Refresh();
    }

    private void RoleBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made by ShowSelectedSheet, changes while busy, and a combo with nothing
        // selected.
        if (_loadingSheet || _busy || SheetsGrid.SelectedItem is not SheetRow row || RoleBox.SelectedIndex < 0) return;
        var role = (SheetRole)RoleBox.SelectedIndex;
        if (row.Sheet.Role == role) return;
        BeginEdit(row.Sheet);
        row.Sheet.Role = role;
        row.Sheet.RoleLocked = true; // a manual label survives regrading
        Refresh();
    }

    private void SaveStudentId_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || SheetsGrid.SelectedItem is not SheetRow row) return;
        // A free sheet with a number not on the roster asks for confirmation first; cancelling
        // leaves the sheet unchanged.
        var id = StudentIdBox.Text.Trim();
        // A free sheet is counted under the number it is saved with, so a
        // number missing from the roster is confirmed first.
        if (row.Sheet.Free is not null && id.Length > 0)
        {
            var roster = _session.Roster;
            if (roster is not null && roster.Find(id) is null &&
                !Ui.Confirm(this, $"الرقم {id} ليس في قائمة الطلاب.\n\n" +
                    "هذه الورقة من الحصة المجانية، وتُحسب بهذا الرقم بعد الحفظ. " +
                    "هل الرقم صحيح؟"))
                return;
        }
        BeginEdit(row.Sheet);
        // An empty number, or one equal to the barcode, clears the manual value so the barcode
        // reading is used. For example, barcode 1234 with 1234 typed stores null.
        row.Sheet.ManualStudentId = id is "" || id == row.Sheet.Reading.Barcode ? null : id;
        Refresh();
    }

    /// <summary>Keeps the earliest (saved) state of a sheet so undo restores it.</summary>
    private void BeginEdit(ExamSheet sheet)
    {
        // Only the first edit in a session records state, so undo returns to the last save and not
        // to an intermediate edit.
        if (_unsaved.ContainsKey(sheet.Id)) return;
        // Overrides is copied into a new dictionary, so later writes to the sheet do not alter the
        // kept state.
        _unsaved[sheet.Id] = (sheet.Role, sheet.RoleLocked, sheet.ManualStudentId,
            new Dictionary<string, int[]>(sheet.Overrides));
    }

    /// <summary>Sheets whose in-session state differs from the last save.</summary>
    private int ChangedSheetCount() => _session.Exam.Sheets.Count(s =>
        _unsaved.TryGetValue(s.Id, out var saved)
        && (saved.Role != s.Role || saved.Manual != s.ManualStudentId
            || saved.Overrides.Count != s.Overrides.Count
            || saved.Overrides.Any(kv => !s.Overrides.TryGetValue(kv.Key, out var cur) || !cur.SequenceEqual(kv.Value))));

    /// <summary>
    /// Save is enabled only when a sheet really differs. Undo is enabled whenever any state is
    /// kept, even if the teacher has changed it back by hand.
    /// </summary>
    private void UpdateUnsavedIndicator()
    {
        var changed = ChangedSheetCount();
        SaveEditsButton.IsEnabled = changed > 0;
        UndoEditsButton.IsEnabled = _unsaved.Count > 0;
        PendingText.Text = changed > 0 ? $"● تعديلات غير محفوظة على {changed} ورقة" : "";
        // A leading star in the title marks unsaved sheets.
        Title = (changed > 0 ? "* " : "") + _session.Exam.Name + " — " + App.ProductName;
    }

    private void SaveEdits_Click(object sender, RoutedEventArgs e)
    {
        // Saves the whole session, then forgets the kept states, which become the new baseline.
        if (_unsaved.Count == 0) return;
        _session.Save();
        _unsaved.Clear();
        UpdateUnsavedIndicator();
        StatusText.Text = "✓ حُفظت التعديلات.";
        // Saved corrections can change which free sheets may be shown.
        if (HasFreeSheets) _ = SyncFreeSheetsAsync(false);
    }

    private void UndoEdits_Click(object sender, RoutedEventArgs e)
    {
        if (_unsaved.Count == 0) return;
        // Confirmation is asked only when some sheet really differs; otherwise the kept states are
        // simply dropped.
        if (ChangedSheetCount() > 0 && !Ui.Confirm(this, "إلغاء كل التعديلات التي لم تُحفظ والرجوع لآخر حفظ؟")) return;
        DiscardUnsaved();
        Refresh();
        StatusText.Text = "↩ أُلغيت التعديلات غير المحفوظة.";
    }

    /// <summary>
    /// Restores each sheet's role, lock, manual number and overrides from its kept state, then
    /// clears all kept states.
    /// </summary>
    private void DiscardUnsaved()
    {
        // Only sheets with a kept state are restored; the rest stay as they are.
        foreach (var sheet in _session.Exam.Sheets)
        {
            if (!_unsaved.TryGetValue(sheet.Id, out var saved)) continue;
            sheet.Role = saved.Role;
            sheet.RoleLocked = saved.Locked;
            sheet.ManualStudentId = saved.Manual;
            // The override set is replaced as a whole, so overrides added after the edit began are
            // removed.
            sheet.Overrides.Clear();
            foreach (var (k, v) in saved.Overrides) sheet.Overrides[k] = v;
        }
        _unsaved.Clear();
        UpdateUnsavedIndicator();
    }

    /// <summary>
    /// Asks what to do about unsaved edits before leaving the window or
    /// running an action that re-computes the exam. Returns false when the
    /// action should be cancelled (the teacher chose to go back and save).
    /// </summary>
    private bool ResolveUnsaved()
    {
        // With no real difference, the kept states are cleared and the action goes ahead without
        // asking.
        var changed = ChangedSheetCount();
        if (changed == 0) { _unsaved.Clear(); UpdateUnsavedIndicator(); return true; }
        var answer = Ui.YesNoCancel(this, $"عندك تعديلات غير محفوظة على {changed} ورقة.\n\n" +
            "نعم: احفظها ثم تابع\nلا: تراجع عنها ثم تابع\nإلغاء: ارجع للتعديل");
        // A null answer means cancel, and the caller stops.
        if (answer is null) return false;
        // Yes saves through SaveEdits_Click; No discards and refreshes, so the view matches the
        // restored sheets before the action runs.
        if (answer == true) SaveEdits_Click(this, new RoutedEventArgs());
        else { DiscardUnsaved(); Refresh(); }
        return true;
    }

    /// <summary>
    /// Before the PDF is written, the teacher confirms both the withheld sheets and any undecided
    /// cases; an empty result set shows the withheld reasons if there are any.
    /// </summary>
    private void GradesPdf_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !ResolveUnsaved()) return;
        var note = WithheldNote();
        if (_results.Count == 0) { Ui.Info(this, note.Count > 0 ? note.Note : "لا توجد نتائج بعد: امسح ورقة المعلم وأوراق الطلاب أولًا."); return; }
        if (note.Count > 0 && !Ui.Confirm(this, note.Note + "\n\nمتابعة بالأوراق الظاهرة؟")) return;
        // Counts the review cases still needing a decision; crops are not requested because only
        // the count is used.
        var unresolved = _session.ReviewCases(withCrops: false).Count(c => c.NeedsDecision);
        if (unresolved > 0 && !Ui.Confirm(this,
            $"يوجد {unresolved} حالة تحتاج قرار المعلم ولم تُراجع بعد.\n\n" +
            "يُنصح بمراجعة «تقرير الحالات» أولًا. طباعة كشف الدرجات الآن على حاله؟")) return;
        // The exam name is passed through SafeName before it becomes the suggested file name.
        var dlg = new SaveFileDialog { Filter = "ملف PDF|*.pdf", FileName = AppPaths.SafeName(_session.Exam.Name) + " - كشف الدرجات.pdf" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The wait cursor is reset in finally, even when saving fails.
            Cursor = Cursors.Wait;
            _session.ExportGradesPdf(dlg.FileName);
            // UseShellExecute opens the PDF with the program the system associates with it.
            if (Ui.Confirm(this, "أُنشئ كشف الدرجات. فتحه الآن للطباعة؟"))
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (IOException ex) { Ui.Error(this, "تعذّر حفظ الملف — هل هو مفتوح؟\n" + ex.Message); }
        finally { Cursor = null; }
    }

    /// <summary>
    /// Moves the selection to the next row that needs review, wrapping around the list.
    /// </summary>
    private void NextReview_Click(object sender, RoutedEventArgs e)
    {
        if (SheetsGrid.ItemsSource is not List<SheetRow> rows || rows.Count == 0) return;
        // SelectedIndex is -1 with no selection, so step 1 starts at row 0. For example, with 5
        // rows and row 3 selected, rows 4, 0, 1, 2 and finally 3 itself are checked.
        var start = SheetsGrid.SelectedIndex;
        // Goes round the list from the selected row to the next one that needs review.
        for (var step = 1; step <= rows.Count; step++)
        {
            var candidate = rows[(start + step) % rows.Count];
            if (candidate.NeedsReview || (candidate.IsKey && candidate.Review != ""))
            {
                SheetsGrid.SelectedItem = candidate;
                SheetsGrid.ScrollIntoView(candidate);
                return;
            }
        }
        Ui.Info(this, "لا توجد أوراق تحتاج مراجعة. 👍");
    }

    /// <summary>
    /// Reads every sheet with a stored original file again, in parallel, then regrades and saves in
    /// finally.
    /// </summary>
    private async void Reread_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!ResolveUnsaved()) return;
        // Every sheet kept its scan, so the whole exam can be read again.
        var sheets = _session.Exam.Sheets.Where(s => s.OriginalFile is not null).OrderBy(s => s.Order).ToList();
        if (sheets.Count == 0)
        {
            Ui.Info(this, "لا توجد صور محفوظة لإعادة قراءتها (الأوراق الممسوحة قبل هذا التحديث لم تُحفظ صورها). امسحها مرة أخرى.");
            return;
        }
        SetBusy(true, "جارٍ إعادة قراءة الأوراق…");
        // SetBusy's text does not contain the scanning word, but the bar is set to determinate
        // here anyway, with one step per sheet.
        Progress.IsIndeterminate = false;
        Progress.Maximum = sheets.Count;
        Progress.Value = 0;
        var done = 0;
        // One mark is taken before rereading and passed to every Reread call of this run.
        var mark = LicenseService.Default.MarkForReplacedSheets();
        try
        {
            await Task.Run(() =>
            {
                // Same parallelism rule as imports: half the processors, between 1 and 4.
                var parallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
                Parallel.ForEach(sheets, new ParallelOptions { MaxDegreeOfParallelism = parallelism }, sheet =>
                {
                    _session.Reread(sheet, mark);
                    var d = Interlocked.Increment(ref done);
                    Dispatcher.InvokeAsync(() => { Progress.Value = d; StatusText.Text = $"أُعيدت قراءة {d} من {sheets.Count}…"; });
                });
            }).ConfigureAwait(true);
            _lastAction = $"أُعيدت قراءة {done} ورقة.";
        }
        finally
        {
            _session.Grade();
            _session.Save();
            SetBusy(false);
            Refresh();
            // Rereading can change which free sheets may be shown.
            if (HasFreeSheets) _ = SyncFreeSheetsAsync(true);
        }
    }

    /// <summary>
    /// Deletion is saved at once and is not part of the unsaved edits, so undo cannot bring the
    /// sheet back.
    /// </summary>
    private void DeleteSheet_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !ResolveUnsaved()) return;
        if (SheetsGrid.SelectedItem is not SheetRow row) return;
        if (!Ui.Confirm(this, $"حذف الورقة {row.Order} من الاختبار؟")) return;
        _session.RemoveSheet(row.Sheet);
        _session.Save();
        Refresh();
    }

    private void Scheme_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !ResolveUnsaved()) return;
        // The dialog receives the current key sheets along with the template and scheme.
        var keys = _session.Exam.Sheets.Where(s => s.Role == SheetRole.Key).ToList();
        var dialog = new SchemeWindow(Tpl, _session.Exam.Scheme, keys) { Owner = this };
        // Only a confirmed dialog leads to saving and refreshing.
        if (dialog.ShowDialog() != true) return;
        _session.Save();
        Refresh();
    }

    private void Roster_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !ResolveUnsaved()) return;
        // The roster is the «Excel الطلاب» file downloaded from the exam's page.
        var dlg = new OpenFileDialog
        {
            Filter = "ملف الطلاب (Excel أو CSV)|*.xlsx;*.xlsm;*.xls;*.csv",
            Title = "اختر ملف «Excel الطلاب» الذي نزّلته من صفحة الاختبار في البوابة",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // A file that cannot be read or parsed surfaces as InvalidDataException or
            // IOException, and its message is shown.
            _session.ImportRoster(dlg.FileName);
            Ui.Info(this, $"رُفعت قائمة الطلاب: {_session.Roster!.Students.Count} طالبًا.");
            Refresh();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            Ui.Error(this, ex.Message);
        }
    }

    /// <summary>
    /// Unlike the exports, the report needs only sheets, not results, so it works before anything
    /// is graded.
    /// </summary>
    private void ReviewReport_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !ResolveUnsaved()) return;
        if (_session.Exam.Sheets.Count == 0) { Ui.Info(this, "لا توجد أوراق بعد."); return; }
        var dlg = new SaveFileDialog { Filter = "ملف PDF|*.pdf", FileName = AppPaths.SafeName(_session.Exam.Name) + " - تقرير الحالات.pdf" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            Cursor = Cursors.Wait;
            _session.ExportReviewPdf(dlg.FileName);
            if (Ui.Confirm(this, "أُنشئ تقرير الحالات. فتحه الآن للطباعة؟"))
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (IOException ex) { Ui.Error(this, "تعذّر حفظ الملف — هل هو مفتوح؟\n" + ex.Message); }
        finally { Cursor = null; }
    }

    /// <summary>
    /// Same checks as the grades PDF, in the same order: results exist, withheld sheets confirmed,
    /// undecided cases confirmed.
    /// </summary>
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !ResolveUnsaved()) return;
        var note = WithheldNote();
        if (_results.Count == 0) { Ui.Info(this, note.Count > 0 ? note.Note : "لا توجد نتائج بعد: امسح ورقة المعلم وأوراق الطلاب أولًا."); return; }
        if (note.Count > 0 && !Ui.Confirm(this, note.Note + "\n\nمتابعة بالأوراق الظاهرة؟")) return;
        // The count covers every case marked NeedsDecision, including those the message names.
        var unresolved = _session.ReviewCases(withCrops: false).Count(c => c.NeedsDecision);
        if (unresolved > 0 && !Ui.Confirm(this,
            $"يوجد {unresolved} حالة تحتاج قرار المعلم ولم تُراجع بعد " +
            $"(تظليلتان، أو تظليل خفيف، أو رقم طالب غير مقروء…).\n\n" +
            "يُنصح بطباعة «تقرير الحالات» ومراجعتها أولًا. هل تريد تصدير الدرجات الآن على حالها؟"))
            return;
        var dlg = new SaveFileDialog { Filter = "ملف Excel|*.xlsx", FileName = AppPaths.SafeName(_session.Exam.Name) + " - النتائج.xlsx" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // An IOException from writing the file is reported below; the message suggests the
            // file may be open elsewhere.
            _session.ExportExcel(dlg.FileName);
            if (Ui.Confirm(this, "صُدّرت النتائج. فتح الملف الآن؟"))
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (IOException ex) { Ui.Error(this, "تعذّر حفظ الملف — هل هو مفتوح في Excel؟\n" + ex.Message); }
    }

    /// <summary>
    /// One grade-table row with every cell already formatted as text; IsKey, NeedsReview and Review
    /// drive NextReview_Click, and Sheet links back to the exam sheet.
    /// </summary>
    public sealed record SheetRow(ExamSheet Sheet, int Order, string Role, string StudentId, string Name,
        string Version, string Score, string Max, string Percent, string Review, string Status,
        bool IsKey, bool NeedsReview, bool IsIgnored)
    {
        /// <summary>
        /// Set only for graded student rows, through the object initializer in Refresh.
        /// </summary>
        public string Unanswered { get; init; } = "";
    }
}
