using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using OmrGrader.Core.Data;
using OmrGrader.Core.Grading;
using OmrGrader.Core.Licensing;

namespace OmrGrader.App.Licensing;

/// <summary>
/// يخلّي التحقق من الترخيص حيّاً: مؤقّت كل خمس عشرة دقيقة يجدّد الشهادة من الخادم حين
/// يحين ذلك، ويعيد إرسال ما تراكم من أوراق مجانية سواء
/// للاختبارات المفتوحة (عبر صاحبها حتى يظل سجلّه وعدّاده محدَّثَين) أو المغلقة التي قد
/// لا تُفتح أيّاماً. ويُعاد المحاولة فور عودة الشبكة.
/// </summary>
internal static class LicenseMonitor
{
    /// <summary>الفاصل بين المحاولات.</summary>
    private static readonly TimeSpan Tick = TimeSpan.FromMinutes(15);

    /// <summary>أقصى مدّة بين تجديدين.</summary>
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromHours(6);

    private static DispatcherTimer? _timer;
    private static DateTime _lastRefresh = DateTime.MinValue;
    /// <summary>
    /// Starts true so the first cycle scans for unsent sheets even when no refresh is due.
    /// </summary>
    private static volatile bool _hadPending = true; // أوّل محاولة دائماً
    private static int _running; // لا تشغيلين متداخلين للدورة

    /// <summary>الاختبارات المفتوحة الآن، بمسار مُقوَّس مفتاحاً: دالة صاحبها أصحّ من أيّ
    /// قراءة للملف لأنها تستخدم ذاكرته هو — فلا سباق حزم ولا إعادة بعد إرسال جزئي.</summary>
    private static readonly ConcurrentDictionary<string, Func<Task>> OpenExams =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>تسجّل اختباراً مفتوحاً.</summary>
    public static void RegisterOpenExam(string folder, Func<Task> sync)
        => OpenExams[Path.GetFullPath(folder)] = sync;

    /// <summary>يسجّل إغلاق الاختبار.</summary>
    public static void UnregisterOpenExam(string folder)
        => OpenExams.TryRemove(Path.GetFullPath(folder), out _);

    /// <summary>يبدأ المراقبة: مؤقّت وعودة شبكة وبدء فوري. لا يعمل إن كان الترخيص معطّلاً
    /// أو كانت المراقبة قد بدأت.</summary>
    public static void Start()
    {
        if (!LicenseConfig.Enabled || _timer is not null) return;

        _timer = new DispatcherTimer { Interval = Tick };
        _timer.Tick += async (_, _) => await RunAsync(false);
        _timer.Start();

        // NetworkAvailabilityChanged يظهر في خيط خلفية لا في خيط الواجهة.
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (_, e) =>
        {
            if (!e.IsAvailable) return;
            // Runs the cycle on the UI thread. Application.Current can be null during shutdown.
            Application.Current?.Dispatcher.InvokeAsync(() => RunAsync(force: true));
        };

        _ = RunAsync(force: true);
    }

    /// <summary>
    /// دورة: تجديد إن حان، ثم إرسال أوراق الاختبارات المغلقة والمفتوحة. تُعيد نتيجة التجديد
    /// إن جرى، وإلا <c>null</c>.
    /// </summary>
    public static async Task<ApiOutcome?> RunAsync(bool force)
    {
        // Only one cycle runs at a time, though the timer, a network change and Start can all
        // trigger one. A call that finds a cycle running returns null at once, just as when no
        // refresh was done.
        if (!LicenseConfig.Enabled || Interlocked.Exchange(ref _running, 1) == 1) return null;
        ApiOutcome? refreshed = null;
        try
        {
            var service = LicenseService.Default;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // _lastRefresh starts at MinValue, so the first cycle is always due.
            bool due = force || DateTime.UtcNow - _lastRefresh >= RefreshEvery
                || LicenseEvaluator.ShouldRefresh(service.Current().Claims, now);
            // Skip only when no refresh is due and the last cycle left nothing unsent.
            if (!due && !_hadPending) return null;

            // مسح المجلّد في خيط الخلفية: الاختبارات المغلقة التي فيها ورق مجاني.
            var closed = await Task.Run(ClosedExamsWithFreeSheets).ConfigureAwait(true);

            // ما تبقّى للإرسال، يُبلَّغ به الخادم عند التجديد.
            int pending = 0;
            // Counted before the refresh because the refresh reports this number to the server.
            foreach (var (folder, exam) in closed)
                pending += Safe(() => service.ViewFor(folder, exam)
                    .ItemsToSend(exam.Sheets, false, false).Count);

            if (due)
            {
                refreshed = await Task.Run(() => service.RefreshAsync(pending)).ConfigureAwait(true);
                // Only a successful refresh resets the six-hour clock, so a failed one is retried
                // on the next tick.
                if (refreshed == ApiOutcome.Ok) _lastRefresh = DateTime.UtcNow;
            }

            int left = 0;

            // المغلقة: تُرسَل أوراقها من هنا.
            foreach (var (folder, exam) in closed)
            {
                // إن فُتح منذ المسح فصاحبه يتولّاه.
                if (OpenExams.ContainsKey(Path.GetFullPath(folder))) continue;
                try
                {
                    await Task.Run(() =>
                        service.SyncExamAsync(folder, exam.Uid, exam.CountKey, exam.Sheets))
                        .ConfigureAwait(true);
                    // Sheets still unsent after this sync keep the next cycle running.
                    left += service.ViewFor(folder, exam).ItemsToSend(
                        exam.Sheets, false, false).Count;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    App.Log("إرسال الأوراق المجانية", ex);
                }
            }

            // المفتوحة: دالة صاحبها تكمّل الدورة وتحفظ على ذاكرته هو.
            foreach (var sync in OpenExams.Values.ToList())
            {
                try { await sync(); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    App.Log("إرسال الأوراق المجانية", ex);
                }
            }
            // While any exam is open this stays true, so every tick also runs the open exams'
            // syncs.
            _hadPending = left > 0 || !OpenExams.IsEmpty;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            App.Log("تجديد الترخيص", ex);
        }
        finally
        {
            // Released in finally so a failed cycle does not block later ones.
            Interlocked.Exchange(ref _running, 0);
        }
        return refreshed;
    }

    /// <summary>
    /// الاختبارات غير المفتوحة التي فيها ورق مجاني.
    /// </summary>
    private static List<(string Folder, Exam Exam)> ClosedExamsWithFreeSheets()
    {
        try
        {
            var result = new List<(string, Exam)>();
            var paths = AppPaths.Default;
            paths.EnsureCreated();
            foreach (string folder in Directory.GetDirectories(paths.Exams))
            {
                if (OpenExams.ContainsKey(Path.GetFullPath(folder))) continue;
                try
                {
                    var exam = ExamLibrary.Load(folder);
                    if (exam is not null && exam.Sheets.Any(s => s.Free is not null))
                        result.Add((folder, exam));
                }
                catch (Exception ex) when (ex is System.Text.Json.JsonException
                    or IOException or UnauthorizedAccessException)
                {
                    // اختبارٌ تالف لا يوقف الدورة كلّها.
                }
            }
            return result;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            App.Log("قراءة الاختبارات للترخيص", ex);
            return [];
        }
    }

    /// <summary>
    /// العدّ للإفادة فقط: خطؤه يُسجَّل ويُعدّ صفراً فلا يُفشل الدورة.
    /// </summary>
    private static int Safe(Func<int> count)
    {
        try { return count(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            App.Log("عدّ الأوراق المعلّقة", ex);
            return 0;
        }
    }
}
