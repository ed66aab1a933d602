using System.Diagnostics;
using System.Windows;
using Velopack;
using Velopack.Sources;

namespace OmrGrader.App;

/// <summary>
/// Silent updates through the portal's own servers — over its https origin, never GitHub.
///
/// Runs on startup in the background: a stuck scanner or a staff network that cannot reach
/// the internet must not stop a teacher from opening the program. An update never starts
/// underneath an open exam: every correction lives only in that window until it is saved.
/// </summary>
internal static class Updater
{
    private const string FeedUrl = "https://updates.example/downloads/grader";

    private static string Feed
        => Environment.GetEnvironmentVariable("OMR_UPDATE_FEED") is { Length: > 0 } o ? o : FeedUrl;

    private static UpdateManager? Manager()
    {
        try
        {
            // From our own server — an unreachable feed just means "no update".
            var m = new UpdateManager(Feed);
            // Outside an installation this returns null, so every update path does nothing.
            return m.IsInstalled ? m : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null; // not installed (e.g. run from the source tree), or offline
        }
    }

    /// <summary>The version this copy was installed under, or null outside an installation.</summary>
    public static string? InstalledVersion
        => Manager()?.CurrentVersion?.ToString();

    // An open exam, or a second copy of this program: the restart would be refused,
    // leaving the new version half-applied with the update folder removed.
    private static bool Busy()
        => Application.Current.Windows.OfType<ExamWindow>().Any()
            || OtherCopyRunning();

    /// <summary>Only the same session: a second copy in another profile belongs to someone else.</summary>
    private static bool OtherCopyRunning()
    {
        using Process me = Process.GetCurrentProcess();
        Process[] same = Process.GetProcessesByName(me.ProcessName);
        // Matches by process name within the same session only, excluding this process; every
        // Process handle is disposed afterwards.
        try { return same.Any(p => p.Id != me.Id && p.SessionId == me.SessionId); }
        finally { foreach (Process p in same) p.Dispose(); }
    }

    /// <summary>
    /// Fetch quietly; ask only once the new version is already downloaded, so a teacher who
    /// declines loses nothing but a few seconds — and never an unsaved exam.
    /// </summary>
    public static async Task CheckAsync(Window owner)
    {
        UpdateManager? manager = Manager();
        // No installation means no network request at all.
        if (manager is null) return;

        try
        {
            UpdateInfo? update = await manager.CheckForUpdatesAsync();
            // Null means no newer release on the feed.
            if (update is null) return;

            // Download first, so the question comes only once the update is ready.
            await manager.DownloadUpdatesAsync(update);

            // An exam may have been opened while the download ran.
            if (Busy()) return;

            // No is the default button; declining leaves the downloaded update to be applied on
            // the next launch, as the message says.
            if (MessageBox.Show(owner,
                    $"نزلت نسخة جديدة من البرنامج ({update.TargetFullRelease.Version}).\n\n"
                    + "تثبيتها الآن؟ يُغلق البرنامج ويفتح من جديد خلال ثوانٍ.\n"
                    + "وإن اخترت «لا» فتُثبَّت تلقائيًّا عند فتح البرنامج المرة القادمة.",
                    "تحديث البرنامج", MessageBoxButton.YesNo, MessageBoxImage.Information,
                    MessageBoxResult.No, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign) != MessageBoxResult.Yes)
                return;

            // Checked again after the question, since an exam window or a second copy may have
            // opened while it was showing.
            if (Busy())
            {
                Ui.Info(owner, "لن يُثبَّت التحديث الآن لأن اختبارًا أو نسخةً أخرى من البرنامج مفتوحة.\n"
                             + "سيُثبَّت تلقائيًّا عند فتح البرنامج المرة القادمة.");
                return;
            }

            // Exits this process to apply the update and restart, so code after this call does not
            // run.
            manager.ApplyUpdatesAndRestart(update);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // An update problem must never block scanning.
            App.Log("فحص التحديث", ex);
        }
    }
}
