/*
 * Drives a TWAIN scanner through NTwain. A session hooked to the owner window is opened on first
 * use and lists sources by name. ScanAsync opens one source, sets its capabilities, switches it to
 * file transfer and enables it. Pages then arrive through session events: each transfer is
 * directed to a new file in a per-scan temp folder, decoded as grayscale with OpenCV, deleted and
 * passed to the callback. When the source is disabled, the handlers are unhooked, the source is
 * closed, the folder is removed and the returned task completes.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using NTwain;
using NTwain.Data;
using OpenCvSharp;

namespace OmrGrader.App;

/// <summary>Settings for a sequential multi-page scan.</summary>
public sealed record ScanSettings(int Dpi = 300, bool Grayscale = true, bool Duplex = false, bool ShowScannerWindow = false);

/// <summary>
/// Scanner access through NTwain. Opens a TWAIN session on the given window,
/// lists the sources and scans from the feeder with file transfer. Runs on the UI thread.
/// </summary>
public sealed class ScannerService : IDisposable
{
    /// <summary>
    /// This window handle serves as the session's message-loop hook and as the parent window passed
    /// to Enable.
    /// </summary>
    private readonly nint _window;
    /// <summary>
    /// Created lazily and reused while its data source manager stays open.
    /// </summary>
    private TwainSession? _session;

    public ScannerService(nint window)
    {
        _window = window;
    }

    /// <summary>True when a TWAIN data source manager is available, bundled next to the app or installed.</summary>
    public static bool IsTwainInstalled =>
        File.Exists(Path.Combine(AppContext.BaseDirectory, "TWAINDSM.dll"))
        || PlatformInfo.Current.DsmExists;

    private TwainSession Session()
    {
        if (_session is { IsDsmOpen: true })
        {
            return _session;
        }

        var app = TWIdentity.CreateFromAssembly(DataGroups.Image, Assembly.GetExecutingAssembly());
        _session = new TwainSession(app);
        ReturnCode rc = _session.Open(new WpfMessageLoopHook(_window));
        if (rc != ReturnCode.Success)
        {
            throw new InvalidOperationException("تعذّر تشغيل نظام TWAIN للسكنر. تأكد من تثبيت تعريف السكنر من موقع الشركة.");
        }

        return _session;
    }

    /// <summary>
    /// When no DSM is found, this returns an empty list without ever creating a session.
    /// </summary>
    public IReadOnlyList<string> GetScanners()
    {
        if (!IsTwainInstalled)
        {
            return [];
        }

        return Session().GetSources().Select(s => s.Name).ToList();
    }

    /// <summary>
    /// Scans every sheet in the feeder using file transfer into a temporary folder and hands each page
    /// (a Mat holding the decoded grayscale page) to <paramref name="onPage"/>. Resolves with the number of pages.
    /// </summary>
    public Task<int> ScanAsync(string scannerName, ScanSettings settings, Action<Mat> onPage)
    {
        TwainSession session = Session();
        // A missing source throws here, before any temp folder or handler exists.
        DataSource source = session.GetSources().FirstOrDefault(s => s.Name == scannerName)
                            ?? throw new InvalidOperationException($"السكنر «{scannerName}» غير متصل.");
        var done = new TaskCompletionSource<int>();
        // pages, error and format are captured by the local handlers below and shared between
        // them.
        int pages = 0;
        string? error = null;
        string folder = Path.Combine(Path.GetTempPath(), "omr-scan", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Initial value only; ChooseFileTransfer replaces it before the source is enabled, so
        // every transfer uses the chosen format.
        FileFormat format = FileFormat.Bmp;

        void OnTransferReady(object? sender, TransferReadyEventArgs e)
        {
            // The first page as TIFF becomes "001-" plus 32 hex digits plus ".tif". pages only
            // grows after a successful decode, so the number can repeat, and the GUID keeps the
            // names distinct.
            string file = Path.Combine(folder, $"{pages + 1:000}-{Guid.NewGuid():N}{Extension(format)}");
            if (e.DataSource.DGControl.SetupFileXfer.Set(new TWSetupFileXfer { FileName = file, Format = format }) != ReturnCode.Success)
            {
                error = "رفض السكنر حفظ الأوراق في ملف مؤقت.";
                e.CancelAll = true;
            }
        }

        void OnDataTransferred(object? sender, DataTransferredEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(e.FileDataPath) || !File.Exists(e.FileDataPath))
                {
                    error = "السكنر لم يسلّم ملف الصورة.";
                    return;
                }

                // The file is read as bytes and deleted before the emptiness check, so unreadable
                // files are removed too.
                Mat page = Cv2.ImDecode(File.ReadAllBytes(e.FileDataPath), ImreadModes.Grayscale);
                TryDelete(e.FileDataPath);
                if (page.Empty())
                {
                    page.Dispose();
                    error = "تعذّر فتح صورة الورقة القادمة من السكنر.";
                    return;
                }

                // Only decoded pages are counted. The Mat is not disposed here, so onPage takes
                // ownership of it.
                pages++;
                onPage(page);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OpenCVException or InvalidOperationException)
            {
                error = ex.Message;
            }
        }

        void OnTransferError(object? sender, TransferErrorEventArgs e)
        {
            // Each handler overwrites error, so only the latest message survives.
            error = e.Exception?.Message ?? $"خطأ من السكنر (رمز {e.ReturnCode}).";
        }

        // Also called directly on early failures. Unsubscribing keeps a later scan on the same
        // session from firing these handlers, and TrySet makes a repeated completion harmless.
        void OnSourceDisabled(object? sender, EventArgs e)
        {
            session.TransferReady -= OnTransferReady;
            session.DataTransferred -= OnDataTransferred;
            session.TransferError -= OnTransferError;
            session.SourceDisabled -= OnSourceDisabled;
            if (source.IsOpen)
            {
                try { source.Close(); } catch (Exception ex) when (ex is NullReferenceException or InvalidOperationException) { App.Log("إغلاق السكنر", ex); }
            }
            TryDeleteFolder(folder);
            // An error fails the task only when no page arrived; for example, a jam after 12 pages
            // resolves with 12.
            if (error is not null && pages == 0)
            {
                done.TrySetException(new InvalidOperationException(error));
            }
            else
            {
                done.TrySetResult(pages);
            }
        }

        session.TransferReady += OnTransferReady;
        session.DataTransferred += OnDataTransferred;
        session.TransferError += OnTransferError;
        session.SourceDisabled += OnSourceDisabled;

        if (source.Open() != ReturnCode.Success)
        {
            OnSourceDisabled(null, EventArgs.Empty);
            throw new InvalidOperationException("تعذّر فتح السكنر. هل هو مشغّل ومتصل؟");
        }

        // Capabilities the driver rejects are skipped silently, so the source keeps its own values
        // for those.
        Configure(source, settings);
        try
        {
            format = ChooseFileTransfer(source);
        }
        catch (InvalidOperationException)
        {
            OnSourceDisabled(null, EventArgs.Empty);
            throw;
        }

        SourceEnableMode uiMode = settings.ShowScannerWindow ? SourceEnableMode.ShowUI : SourceEnableMode.NoUI;
        ReturnCode rc = source.Enable(uiMode, false, _window);
        if (rc == ReturnCode.CheckStatus)
        {
            // The driver accepted with settings of its own: that counts as success.
            rc = ReturnCode.Success;
        }

        if (rc != ReturnCode.Success && uiMode == SourceEnableMode.NoUI)
        {
            // Some drivers do not support the no-UI mode: try again with their window shown.
            rc = source.Enable(SourceEnableMode.ShowUI, false, _window);
        }

        if (rc != ReturnCode.Success)
        {
            OnSourceDisabled(null, EventArgs.Empty);
            throw new InvalidOperationException("رفض السكنر بدء المسح. تأكد أن الأوراق في الملقّم.");
        }

        return done.Task;
    }

    /// <summary>Sequential ADF: on if the source supports it (others keep their default).</summary>
    private static void Configure(DataSource source, ScanSettings s)
    {
        ICapabilities caps = source.Capabilities;
        // Each setting is wrapped in Try so one unsupported capability does not stop the rest.
        Try(() => caps.ICapPixelType.SetValue(s.Grayscale ? PixelType.Gray : PixelType.RGB));
        Try(() => caps.ICapXResolution.SetValue(s.Dpi));
        Try(() => caps.ICapYResolution.SetValue(s.Dpi));
        Try(() => caps.CapFeederEnabled.SetValue(BoolType.True));
        Try(() => caps.CapAutoFeed.SetValue(BoolType.True));
        Try(() => caps.CapDuplexEnabled.SetValue(s.Duplex ? BoolType.True : BoolType.False));
        // -1 asks TWAIN for as many images as the feeder provides.
        Try(() => caps.CapXferCount.SetValue(-1));
        // No automatic discarding of blank pages: every sheet in the feeder comes through.
        Try(() => caps.ICapAutoDiscardBlankPages.SetValue(BlankPage.Disabled));
    }

    /// <summary>
    /// Asks the driver for file transfer (XferMech=File) and picks a format it supports
    /// (TIFF, BMP or PNG). Throws when it cannot save to a file.
    /// </summary>
    private static FileFormat ChooseFileTransfer(DataSource source)
    {
        ICapabilities caps = source.Capabilities;
        // A refusal here throws, and ScanAsync then runs the cleanup before rethrowing.
        if (caps.ICapXferMech.SetValue(XferMech.File) != ReturnCode.Success)
        {
            throw new InvalidOperationException(
                "السكنر لا يدعم الحفظ في ملف. امسح ببرنامج السكنر (PaperStream Capture أو HP Scan) ثم استعمل «استيراد أوراق ممسوحة».");
        }

        var supported = new List<FileFormat>();
        try
        {
            // If the driver cannot report its formats, the list stays empty and BMP is assumed
            // below.
            supported.AddRange(caps.ICapImageFileFormat.GetValues());
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or ArgumentException)
        {
        }

        // Preference order is TIFF, BMP, PNG. A driver offering BMP and PNG gets BMP, one offering
        // only PNG gets PNG, and one offering none of the three falls through to BMP.
        foreach (FileFormat f in new[] { FileFormat.Tiff, FileFormat.Bmp, FileFormat.Png })
        {
            if ((supported.Count == 0 && f == FileFormat.Bmp) || supported.Contains(f))
            {
                Try(() => caps.ICapImageFileFormat.SetValue(f));
                return f;
            }
        }

        return FileFormat.Bmp; // none of the three supported: BMP by default
    }

    /// <summary>
    /// Keeps the temp file suffix in line with the format the driver writes.
    /// </summary>
    private static string Extension(FileFormat f) => f switch
    {
        FileFormat.Tiff => ".tif",
        FileFormat.Png => ".png",
        _ => ".bmp",
    };

    private static void TryDelete(string file)
    {
        try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static void TryDeleteFolder(string folder)
    {
        // Deletes recursively, removing any page files that were left behind.
        try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The return code is discarded, and only these three exception types are swallowed.
    /// </summary>
    private static void Try(Func<ReturnCode> action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException)
        {
        }
    }

    public void Dispose()
    {
        // After this, the next Session call opens a new session.
        _session?.Close();
        _session = null;
    }
}
