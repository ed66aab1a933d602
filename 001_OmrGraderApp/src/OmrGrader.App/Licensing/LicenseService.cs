using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OmrGrader.Core.Data;
using OmrGrader.Core.Grading;
using OmrGrader.Core.Licensing;

namespace OmrGrader.App.Licensing;

/// <summary>What one exam's sync with the account came to.</summary>
/// <param name="Shown">Sheets whose grades became visible.</param>
/// <param name="Problem">The server's or the network's message, when the sync failed.</param>
public sealed record SheetSync(int Shown, string? Problem);

/// <summary>
/// The licence on this computer: the device's credentials and signed token, kept in a file under
/// <see cref="AppPaths.Root"/>, checked with <see cref="Jws"/> against <see cref="LicenseKeys.Ring"/>
/// and decided by <see cref="LicenseEvaluator"/>. Talks to the licence API for sign-in, refresh,
/// the free sheets and sign-out, and raises <see cref="Changed"/> whenever the licence may have changed.
/// </summary>
public sealed class LicenseService
{
    /// <summary>The <c>typ</c> of a licence token's header.</summary>
    private const string TokenType = "omr-lic";

    public static Version AppVersion { get; } = typeof(LicenseService).Assembly.GetName().Version ?? new Version(1, 0, 0);

    public static LicenseService Default { get; } = new(
        Path.Combine(AppPaths.Default.Root, "الترخيص.json"),
        new LicenseApiClient(LicenseApiClient.CreateHttpClient(LicenseConfig.ApiBaseUrl)));

    private readonly string _file;
    private readonly LicenseApiClient _api;
    private readonly object _gate = new();
    private Credentials _credentials;

    public LicenseService(string file, LicenseApiClient api)
    {
        _file = file;
        _api = api;
        _credentials = Load(file);
    }

    public event Action? Changed;

    /// <summary>This computer, as the licence is bound to it.</summary>
    public static string Fingerprint { get; } = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
        $"{Environment.MachineName}|{Environment.UserDomainName}|{RuntimeInformation.OSDescription}|{Environment.ProcessorCount}")));

    /// <summary>The name of the signed-in account, or null.</summary>
    public string? AccountName => Stored.Account;

    private Credentials Stored
    {
        get { lock (_gate) return _credentials; }
    }

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public LicenseState Current()
    {
        var c = Stored;
        var payload = Jws.Verify(c.Token, LicenseKeys.Ring, TokenType);
        if (payload is null)
            return new LicenseState(LicenseMode.None, null, "لم تسجّل الدخول على هذا الجهاز. سجّل الدخول بحساب مُصحِّح البوابة.");
        var now = Now;
        var state = LicenseEvaluator.Evaluate(payload, Fingerprint, now, c.LastSeen, AppVersion);
        // The clock's high-water mark only moves forward.
        if (now > c.LastSeen + 60) Update(x => x with { LastSeen = Math.Max(x.LastSeen, now) });
        return state;
    }

    /// <summary>The mark put on sheets scanned now: the account and term while on the free plan, else null.</summary>
    public FreeScan? MarkForNewSheets()
        => Current() is { Mode: LicenseMode.Free, Claims: { } claims }
            ? new FreeScan { AccountId = claims.AccountId, Term = claims.Term, ScannedAtUtc = Now }
            : null;

    /// <summary>The mark put on sheets whose scan was replaced; the same rule as for new sheets.</summary>
    public FreeScan? MarkForReplacedSheets() => MarkForNewSheets();

    public FreeSheetView ViewFor(string examFolder, Exam exam)
        => View(FreeSheetLedger.Load(examFolder), exam.Uid, exam.CountKey, Current().Claims?.AccountId);

    private static FreeSheetView View(FreeSheetLedger ledger, string? examUid, string? countKey, long? account)
        => FreeSheetView.Build(ledger, examUid ?? "", countKey, LicenseKeys.Ring, account);

    /// <summary>
    /// Sends the exam's free sheets that wait for the account, records the answer in the exam's
    /// ledger, and takes the new token.
    /// </summary>
    public async Task<SheetSync> SyncExamAsync(string folder, string? examUid, string? countKey,
        IReadOnlyList<ExamSheet> sheets)
    {
        if (string.IsNullOrEmpty(examUid)) return new SheetSync(0, null);
        var c = Stored;
        var claims = Current().Claims;
        if (c.DeviceKey is null || claims is null)
            return new SheetSync(0, "سجّل الدخول بحسابك أولًا.");
        var term = claims.Term;

        var ledger = FreeSheetLedger.Load(folder);
        var view = View(ledger, examUid, countKey, claims.AccountId);
        var before = Visible(view, sheets);
        var items = view.ItemsToSend(sheets, h => ledger.RejectedTerm.GetValueOrDefault(h) != term, false);
        if (items.Count == 0) return new SheetSync(0, null);

        var answer = await _api.ConsumeAsync(c.DeviceKey, c.DeviceId, term, items.Select(i => i.Item).ToList())
            .ConfigureAwait(false);
        if (answer.Value is not { } consumed)
        {
            if (answer.Outcome == ApiOutcome.Revoked)
            {
                Forget();
                Changed?.Invoke();
            }
            return new SheetSync(0, answer.MessageAr);
        }

        if (!string.IsNullOrEmpty(consumed.Receipt)) FreeSheetLedger.AddAll(ledger.Receipts, [consumed.Receipt]);
        foreach (var rejected in consumed.Rejected ?? [])
        {
            FreeSheetLedger.AddAll(ledger.Rejected, [rejected.H]);
            ledger.RejectedTerm[rejected.H] = consumed.Term;
        }
        foreach (var accepted in consumed.Accepted ?? [])
            ledger.Rejected.Remove(accepted.H);
        foreach (var item in items)
            foreach (var id in item.AlsoSheetIds.Prepend(item.SheetId))
                ledger.Sent[id] = new SentSheet { H = item.Item.H, Term = consumed.Term, Manual = item.Manual };
        FreeSheetLedger.Save(folder, ledger);

        if (!string.IsNullOrEmpty(consumed.Token)) Update(x => x with { Token = consumed.Token });
        Changed?.Invoke();
        return new SheetSync(Math.Max(0, Visible(View(ledger, examUid, countKey, claims.AccountId), sheets) - before), null);
    }

    private static int Visible(FreeSheetView view, IReadOnlyList<ExamSheet> sheets)
        => view.Evaluate(sheets).Count(a => a.Value == SheetAccess.Visible);

    /// <summary>Asks for a new token, telling how many free sheets wait to be sent.</summary>
    public async Task<ApiOutcome> RefreshAsync(int pending)
    {
        var c = Stored;
        if (c.DeviceKey is null) return ApiOutcome.Rejected;
        var answer = await _api.RefreshAsync(c.DeviceKey, c.DeviceId, Fingerprint, AppVersion.ToString(3), pending)
            .ConfigureAwait(false);
        if (answer.Outcome == ApiOutcome.Revoked) Forget();
        else if (answer.Value is { } refreshed)
            Update(x => x with { Token = refreshed.Token, LastSeen = Math.Max(x.LastSeen, answer.ServerTime ?? 0) });
        Changed?.Invoke();
        return answer.Outcome;
    }

    /// <summary>Signs this computer in; returns null on success, else the message to show.</summary>
    public async Task<string?> SignInAsync(string email, string password)
    {
        var answer = await _api.ActivateAsync(email, password, Fingerprint, Environment.MachineName,
            AppVersion.ToString(3), RuntimeInformation.OSDescription).ConfigureAwait(false);
        if (answer.Value is not { } activated) return answer.MessageAr;
        Update(x => new Credentials(activated.DeviceId, activated.DeviceKey, activated.Token,
            Math.Max(x.LastSeen, answer.ServerTime ?? 0), activated.Account?.SchoolName));
        Changed?.Invoke();
        return null;
    }

    /// <summary>Signs this computer out of the account and forgets its credentials.</summary>
    public async Task SignOutAsync()
    {
        var c = Stored;
        if (c.DeviceKey is not null)
            await _api.DeactivateAsync(c.DeviceKey, c.DeviceId, Fingerprint).ConfigureAwait(false);
        Forget();
        Changed?.Invoke();
    }

    /// <summary>Forgets the device, keeping only the clock's high-water mark.</summary>
    private void Forget() => Update(x => Credentials.Empty with { LastSeen = x.LastSeen });

    /// <summary>Changes the stored credentials and writes them to the file.</summary>
    private void Update(Func<Credentials, Credentials> change)
    {
        lock (_gate)
        {
            var credentials = _credentials = change(_credentials);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                File.WriteAllText(_file, JsonSerializer.Serialize(credentials));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                App.Log("حفظ الترخيص", ex);
            }
        }
    }

    private static Credentials Load(string file)
    {
        try
        {
            return File.Exists(file)
                ? JsonSerializer.Deserialize<Credentials>(File.ReadAllText(file)) ?? Credentials.Empty
                : Credentials.Empty;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return Credentials.Empty;
        }
    }

    /// <summary>This computer's device id and key, its token, the last time seen, and the account's name.</summary>
    private sealed record Credentials(long DeviceId, string? DeviceKey, string? Token, long LastSeen, string? Account)
    {
        public static Credentials Empty { get; } = new(0, null, null, 0, null);
    }
}
