// Stand-in for NTwain: a scanner is a device, and NTwain is not served by NuGet here. Only the
// members that OmrGrader.App's ScannerService calls, in NTwain's namespaces. With no feeder set
// there is no TWAIN data source manager. When the environment variable OMR_TWAIN_FEEDER names a
// folder, one source feeds that folder's image files, in name order, as TWAIN file transfers.
using System.Reflection;
using NTwain.Data;

namespace NTwain.Data
{
    public enum ReturnCode { Success, Failure, CheckStatus, Cancel }
    public enum DataGroups { Image }
    public enum FileFormat { Tiff, Bmp, Png }
    public enum SourceEnableMode { ShowUI, NoUI }
    public enum PixelType { Gray, RGB }
    public enum BoolType { False, True }
    public enum BlankPage { Disabled }
    public enum XferMech { File }

    public sealed class TWIdentity
    {
        public string ProductName { get; init; } = "";

        public static TWIdentity CreateFromAssembly(DataGroups groups, Assembly assembly) =>
            new() { ProductName = assembly.GetName().Name ?? "" };
    }

    public sealed class TWSetupFileXfer
    {
        public string FileName { get; set; } = "";
        public FileFormat Format { get; set; }
    }
}

namespace NTwain
{
    public sealed class PlatformInfo
    {
        public static PlatformInfo Current { get; } = new();

        /// <summary>The folder the stand-in feeds from, when one is set and exists.</summary>
        internal static string? Feeder =>
            Environment.GetEnvironmentVariable("OMR_TWAIN_FEEDER") is { Length: > 0 } f && Directory.Exists(f) ? f : null;

        /// <summary>
        /// DsmExists here depends only on the OMR_TWAIN_FEEDER folder, unlike NTwain, where it
        /// reports whether the TWAIN data source manager is installed.
        /// </summary>
        public bool DsmExists => Feeder != null;
    }

    public sealed class WpfMessageLoopHook(IntPtr window)
    {
        public IntPtr Window { get; } = window;
    }

    public sealed class TransferReadyEventArgs(DataSource source) : EventArgs
    {
        public DataSource DataSource { get; } = source;
        public bool CancelAll { get; set; }
    }

    public sealed class DataTransferredEventArgs(string path) : EventArgs
    {
        public string FileDataPath { get; } = path;
    }

    public sealed class TransferErrorEventArgs(Exception? exception, ReturnCode code) : EventArgs
    {
        public Exception? Exception { get; } = exception;
        public ReturnCode ReturnCode { get; } = code;
    }

    public sealed class TwainSession(TWIdentity identity)
    {
        public TWIdentity Identity { get; } = identity;
        public bool IsDsmOpen { get; private set; }

        public event EventHandler<TransferReadyEventArgs>? TransferReady;
        public event EventHandler<DataTransferredEventArgs>? DataTransferred;
        public event EventHandler<TransferErrorEventArgs>? TransferError;
        public event EventHandler? SourceDisabled;

        /// <summary>
        /// Open ignores the hook and succeeds only while a feeder folder is set; NTwain opens the
        /// system's data source manager instead.
        /// </summary>
        public ReturnCode Open(WpfMessageLoopHook hook)
        {
            IsDsmOpen = PlatformInfo.Feeder != null;
            return IsDsmOpen ? ReturnCode.Success : ReturnCode.Failure;
        }

        public void Close() => IsDsmOpen = false;

        public IEnumerable<DataSource> GetSources() =>
            PlatformInfo.Feeder is { } folder ? [new DataSource(this, folder)] : [];

        /// <summary>Feeds every image of the folder: transfer ready, the file written where
        /// SetupFileXfer said, transferred; then the source is disabled.</summary>
        internal void Feed(DataSource source)
        {
            string[] images = [".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff"];
            foreach (var file in Directory.GetFiles(source.Folder).Where(f => images.Contains(Path.GetExtension(f).ToLowerInvariant()))
                         .Order(StringComparer.Ordinal))
            {
                var ready = new TransferReadyEventArgs(source);
                TransferReady?.Invoke(this, ready);
                if (ready.CancelAll) break;
                try
                {
                    File.Copy(file, source.DGControl.SetupFileXfer.Current.FileName, overwrite: true);
                    DataTransferred?.Invoke(this, new DataTransferredEventArgs(source.DGControl.SetupFileXfer.Current.FileName));
                }
                catch (IOException ex)
                {
                    TransferError?.Invoke(this, new TransferErrorEventArgs(ex, ReturnCode.Failure));
                }
            }
            source.IsOpen = false;
            SourceDisabled?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class DataSource(TwainSession session, string folder)
    {
        internal string Folder { get; } = folder;
        public string Name => "ملقّم الملفات (" + Path.GetFileName(Folder.TrimEnd('/', '\\')) + ")";
        public bool IsOpen { get; internal set; }
        public ICapabilities Capabilities { get; } = new();
        public DGControl DGControl { get; } = new();

        public ReturnCode Open()
        {
            IsOpen = true;
            return ReturnCode.Success;
        }

        public ReturnCode Close()
        {
            IsOpen = false;
            return ReturnCode.Success;
        }

        public ReturnCode Enable(SourceEnableMode mode, bool modal, IntPtr window)
        {
            if (!IsOpen) return ReturnCode.Failure;
            // Enable ignores its mode, modal flag and window, and runs the whole feed before it
            // returns, so every transfer event fires inside this call; in NTwain, transfers arrive
            // later through the message loop.
            session.Feed(this);
            return ReturnCode.Success;
        }
    }

    public sealed class DGControl
    {
        public SetupFileXfer SetupFileXfer { get; } = new();
    }

    public sealed class SetupFileXfer
    {
        internal TWSetupFileXfer Current { get; private set; } = new();

        public ReturnCode Set(TWSetupFileXfer setup)
        {
            Current = setup;
            return ReturnCode.Success;
        }
    }

    /// <summary>A capability: the values the source offers and the one set.</summary>
    public sealed class CapWrapper<T>(params T[] offered)
    {
        public T? Value { get; private set; }

        /// <summary>
        /// SetValue accepts any value, even one that was not offered, and always succeeds; in
        /// NTwain the value is sent to the source, which can refuse it.
        /// </summary>
        public ReturnCode SetValue(T value)
        {
            Value = value;
            return ReturnCode.Success;
        }

        public IEnumerable<T> GetValues() => offered;
    }

    public sealed class ICapabilities
    {
        public CapWrapper<PixelType> ICapPixelType { get; } = new(PixelType.Gray, PixelType.RGB);
        public CapWrapper<int> ICapXResolution { get; } = new();
        public CapWrapper<int> ICapYResolution { get; } = new();
        public CapWrapper<BoolType> CapFeederEnabled { get; } = new();
        public CapWrapper<BoolType> CapAutoFeed { get; } = new();
        public CapWrapper<BoolType> CapDuplexEnabled { get; } = new();
        public CapWrapper<int> CapXferCount { get; } = new();
        public CapWrapper<BlankPage> ICapAutoDiscardBlankPages { get; } = new();
        public CapWrapper<XferMech> ICapXferMech { get; } = new(XferMech.File);
        public CapWrapper<FileFormat> ICapImageFileFormat { get; } = new(FileFormat.Tiff, FileFormat.Bmp, FileFormat.Png);
    }
}
