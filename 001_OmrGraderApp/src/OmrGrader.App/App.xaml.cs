using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using OmrGrader.Core.Data;
using Velopack;

namespace OmrGrader.App;

public partial class App
{
    // Stable per-user names for the single-instance mutex and the show-request events.
    // Keep them unchanged or the app stops locking out concurrent launches.
    private const string InstanceName = @"Local\DigitalSchoolGrader.Instance";
    private const string ShowRequestName = @"Local\DigitalSchoolGrader.Show";
    private const string ShownName = @"Local\DigitalSchoolGrader.Shown";

    /// <summary>
    /// Held in a static field for the whole process lifetime. Disposing this mutex releases the
    /// single-instance lock and lets a later launch become the first instance.
    /// </summary>
    private static Mutex? _instance;
    private static EventWaitHandle? _showRequest;
    private static EventWaitHandle? _shown;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("user32.dll")]
    private static extern IntPtr GetLastActivePopup(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    private const int SwRestore = 9;

    [STAThread]
    private static void Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log("خطأ قاتل", e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log("خطأ في الخلفية", e.Exception);
            // Marks the exception as handled once it is logged, so it is not reported again.
            e.SetObserved();
        };

        // The instance is claimed before Velopack runs, because only the first instance may
        // auto-apply a pending update.
        var isFirstInstance = ClaimInstance();

        // Velopack MUST run before WPF starts (before InitializeComponent). On a normal
        // launch it does nothing and returns immediately.
        //
        // SetAutoApplyOnStartup: a pending update is applied on the next launch, but only by
        // the first instance; a second launch must not apply it while the app is open.
        try
        {
            VelopackApp.Build()
                .SetAutoApplyOnStartup(isFirstInstance)
                // Fires once the new version is installed: repair the shortcuts and the
                // "installed programs" entry so they carry the current title and version.
                .OnAfterUpdateFastCallback(version =>
                {
                    RenameShortcuts();
                    UpdateAppsEntry(version.ToString());
                })
                .Run();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log("تطبيق التحديث عند الفتح", ex);
            // A launch made by the updater's own hooks ends here instead of opening a window.
            if (args.Any(a => a.StartsWith("--veloapp-", StringComparison.OrdinalIgnoreCase)))
                return;
            // A failed update check must not keep a working install from opening; the next
            // launch simply tries the update again.
        }

        if (!isFirstInstance)
        {
            // Another copy is already running: release this one's handle and wake the
            // original instead of opening a second window.
            _instance?.Dispose();
            // Cleared so nothing later touches a disposed handle.
            _instance = null;
            ShowRunningInstance();
            return;
        }

        var app = new App();
        app.InitializeComponent();
        // The listener starts before Run. Requests that arrive early are queued on the dispatcher
        // and run once the message loop starts.
        ListenForShowRequests(app);
        app.Run();
    }

    /// <summary>
    /// Sets the uninstall record's display name and version to those of the installed build.
    /// </summary>
    private static void UpdateAppsEntry(string version)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DigitalSchoolGrader",
                writable: true);
            // A missing key means there is no uninstall record under this name, so there is
            // nothing to update.
            if (key is null) return;

            key.SetValue("DisplayName", ProductTitle);
            key.SetValue("DisplayVersion", version);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            Log("مدخل قائمة التطبيقات", ex);
        }
    }

    /// <summary>
    /// Renames the desktop and Start Menu shortcuts that still carry the old title, for the
    /// install in the current folder. Run from the after-update callback.
    /// Best-effort: a failure is logged and the update still lands.
    /// </summary>
    private static void RenameShortcuts()
    {
        try
        {
            // The folder one level above the executable's directory identifies this install.
            var current = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
            ShortcutRename.Apply(
                [Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                 Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     @"Microsoft\Windows\Start Menu\Programs")],
                OldProductTitle, ProductTitle, current);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log("اختصار الاسم الجديد", ex);
        }
    }

    /// <summary>
    /// The old title, kept only to tell which shortcuts still carry it. The uninstall
    /// KEY itself is never renamed — it stays the original one.
    /// </summary>
    private const string OldProductTitle = "برنامج التصحيح الآلي";

    /// <summary>
    /// The visible product name, used as the caption of messages.
    /// </summary>
    public const string ProductName = "مُصحِّح البوابة";

    /// <summary>
    /// The installed app's visible title: the product name plus its OMR form.
    /// Used for the uninstall entry and shortcut captions.
    /// </summary>
    public const string ProductTitle = ProductName + " · Bawaba OMR";

    private static bool ClaimInstance()
    {
        bool isFirst;
        try
        {
            // Passing true asks for initial ownership, so isFirst is true only when this call
            // created the mutex. It is false if another running copy already holds it.
            _instance = new Mutex(true, InstanceName, out isFirst);
            if (!isFirst) return false;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or WaitHandleCannotBeOpenedException or IOException)
        {
            // If the mutex cannot be created or opened, this launch counts as a second instance
            // and never opens a window.
            return false;
        }

        // These events let a second launch ask this one to come forward and learn
        // whether it did.
        try
        {
            _showRequest = new EventWaitHandle(false, EventResetMode.AutoReset, ShowRequestName);
            _shown = new EventWaitHandle(false, EventResetMode.ManualReset, ShownName);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or WaitHandleCannotBeOpenedException or IOException)
        {
            // The events are optional. Without them the first instance still runs, but
            // ListenForShowRequests does nothing, so a later launch falls back to a notice.
            _showRequest = null;
            _shown = null;
        }
        return true;
    }

    /// <summary>
    /// A second launch means the PC already has the app open. Wake the running window
    /// instead of doing nothing, and say plainly what happened if it cannot be reached.
    /// </summary>
    private static void ShowRunningInstance()
    {
        try
        {
            using var request = EventWaitHandle.OpenExisting(ShowRequestName);
            using var shown = EventWaitHandle.OpenExisting(ShownName);

            // -1 allows any process to take the foreground. Without it, Windows can refuse to let
            // the running instance's SetForegroundWindow raise its window.
            AllowSetForegroundWindow(-1); // the running instance may bring itself forward
            // Reset before Set, so a signal left over from an earlier request is not mistaken for
            // a reply to this one.
            shown.Reset();
            request.Set();

            // Confirm that a window was actually raised.
            if (shown.WaitOne(TimeSpan.FromSeconds(15))) return;

            // No window came forward: start afresh if the first copy is gone, else tell the user.
            if (!InstanceStillRunning()) StartFresh();
            else Notice(
                "مُصحِّح البوابة مفتوح لكنه لا يستجيب الآن (قد يكون السكنر مشغولًا).\n\n" +
                "انتظر قليلًا ثم افتحه من شريط المهام، أو أغلقه من «إدارة المهام» (Ctrl+Shift+Esc) " +
                "وافتحه من جديد.");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or WaitHandleCannotBeOpenedException or IOException)
        {
            // The running copy cannot be reached: start afresh if it is gone, else tell the user.
            if (!InstanceStillRunning()) StartFresh();
            else Notice("مُصحِّح البوابة مفتوح الآن في نافذة أخرى. انتقل إليها من شريط المهام.");
        }
    }

    /// <summary>Whether any instance of the app is still running.</summary>
    private static bool InstanceStillRunning()
    {
        try
        {
            // If no mutex exists by this name, the first copy has exited and released it.
            if (!Mutex.TryOpenExisting(InstanceName, out var running)) return false;
            running.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;   // it exists, we just cannot open it from here
        }
    }

    /// <summary>Launch the program again from its own path.</summary>
    private static void StartFresh()
    {
        try
        {
            // A new process is started only after the earlier copy is gone. That new process then
            // claims the mutex itself.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Log("إعادة فتح البرنامج", ex);
        }
    }

    /// <summary>
    /// RtlReading and RightAlign make the Arabic text lay out right-to-left.
    /// </summary>
    private static void Notice(string text) =>
        MessageBox.Show(text, ProductName, MessageBoxButton.OK, MessageBoxImage.Information,
            MessageBoxResult.OK, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);

    private static void ListenForShowRequests(App app)
    {
        var request = _showRequest;
        var shown = _shown;
        // Either event failed to be created, so no listener runs.
        if (request is null || shown is null) return;

        var listener = new Thread(() =>
        {
            // The request event is auto-reset, so each WaitOne consumes exactly one request. The
            // loop never exits and ends only when the process does.
            while (request.WaitOne())
            {
                // A manual event stays signalled for someone observing later. It is reset
                // before each attempt, then signalled only after a window was really raised.
                shown.Reset();
                // Window calls must run on the UI thread, so the raise is posted to the dispatcher
                // rather than done on this listener thread.
                app.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (BringToFront()) shown.Set();
                }));
            }
        })
        {
            // A background thread, so this endless wait does not keep the process alive after the
            // app shuts down.
            IsBackground = true,
            Name = "طلبات إظهار النافذة",
        };
        listener.Start();
    }

    /// <summary>Bring the already-created WPF window, or any visible modal dialog owned by it, forward.</summary>
    private static bool BringToFront()
    {
        // Before MainWindow exists this returns false and shown stays unset. The waiting launch
        // then times out after 15 seconds and shows its notice.
        if (Current?.MainWindow is not Window main) return false;
        var handle = new WindowInteropHelper(main).Handle;
        // The handle stays zero until the window has been created.
        if (handle == IntPtr.Zero) return false;

        if (IsIconic(handle)) ShowWindow(handle, SwRestore);

        // If the main window has an open popup, that popup is raised, not its disabled owner. With
        // no popup, this returns the main handle itself.
        var foreground = GetLastActivePopup(handle);
        if (foreground != handle && IsIconic(foreground)) ShowWindow(foreground, SwRestore);
        SetForegroundWindow(foreground);
        return true;
    }

    /// <summary>
    /// Logs to the program-data folder (“سجل الأخطاء.txt”). Must never throw from inside a
    /// failure path — a logger that crashes the crash handler hides the original error.
    /// </summary>
    internal static void Log(string kind, object error)
    {
        try
        {
            var path = Path.Combine(AppPaths.Default.Root, "سجل الأخطاء.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Invariant culture keeps the stamp in Gregorian, ASCII-digit form whatever the user's
            // regional settings are.
            var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // State the version up front: correlating a record with the code at the
            // time of the incident needs no reconstruction from install timestamps.
            File.AppendAllText(path,
                $"[{stamp}] (v{typeof(App).Assembly.GetName().Version}) {kind}: {error}\n\n",
                new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // No log, no recursion: the original error above already reached the user.
        }
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log("خطأ", e.Exception);
        MessageBox.Show($"حدث خطأ غير متوقع، وسُجّل في «سجل الأخطاء.txt» داخل مجلد بيانات البرنامج.\n\n{e.Exception.Message}", ProductName, MessageBoxButton.OK, MessageBoxImage.Error,
            MessageBoxResult.OK, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
        // Marking the exception handled keeps the application running after the message is shown.
        e.Handled = true;
    }
}
