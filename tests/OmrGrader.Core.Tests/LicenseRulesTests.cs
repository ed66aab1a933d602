/*
 * Checks LicenseEvaluator.Evaluate on unsigned claim JSON built around a fixed Now, with app
 * version 1.2.0 and the fp value "fp". It also checks which tokens Jws.Verify accepts against the
 * test signing ring.
 */
using System.Text.Json;
using OmrGrader.Core.Licensing;

namespace OmrGrader.Core.Tests;

/// <summary>The licence rules: what a verified token allows, and which tokens verify.</summary>
public sealed class LicenseRulesTests
{
    private const long Now = 1_800_000_000;
    private const long Day = 86_400;
    private static readonly Version App = new(1, 2, 0);

    /// <summary>
    /// By default the claims are valid from a day before Now to a day after, rfa is an hour ahead,
    /// 3 of 10 free sheets are used, and there is no minimum app version.
    /// </summary>
    private static string Claims(string plan = "paid", long? exp = null, string fp = "fp", string minApp = "",
        long? trialEnd = null, long? paidEnd = null) => JsonSerializer.Serialize(new Dictionary<string, object?>
    {
        ["v"] = 1, ["iss"] = LicenseClaims.ExpectedIssuer, ["aud"] = LicenseClaims.ExpectedAudience,
        ["nbf"] = Now - Day, ["exp"] = exp ?? Now + Day, ["rfa"] = Now + 3600, ["acc"] = 5, ["fp"] = fp,
        ["plan"] = plan, ["trial_end"] = trialEnd, ["paid_end"] = paidEnd, ["term"] = "1447-1",
        ["free_used"] = 3, ["free_limit"] = 10, ["min_app"] = minApp,
    });

    /// <summary>
    /// The last-seen time defaults to a minute before Now, so the clock check passes unless a test
    /// moves it.
    /// </summary>
    private static LicenseState Evaluate(string payload, long lastSeen = Now - 60) =>
        LicenseEvaluator.Evaluate(payload, "fp", Now, lastSeen, App);

    [Fact]
    public void Each_plan_and_each_refusal_gets_its_mode()
    {
        Assert.Equal(LicenseMode.None, Evaluate("").Mode);
        Assert.Equal(LicenseMode.None, Evaluate(Claims(fp: "another computer")).Mode);
        // A minimum of 1.3.0 is above the app's 1.2.0, while an equal 1.2.0 is accepted.
        Assert.Equal(LicenseMode.UpdateRequired, Evaluate(Claims(minApp: "1.3.0")).Mode);
        Assert.Equal(LicenseMode.Full, Evaluate(Claims(minApp: "1.2.0")).Mode);
        Assert.Equal(LicenseMode.Full, Evaluate(Claims("trial")).Mode);
        // An unrecognised plan name gives no licence.
        Assert.Equal(LicenseMode.None, Evaluate(Claims("gold")).Mode);
        var free = Evaluate(Claims("free"));
        Assert.Equal(LicenseMode.Free, free.Mode);
        // The free-plan message quotes free_used and free_limit.
        Assert.Contains("3 من 10", free.MessageAr);
    }

    [Fact]
    public void A_clock_set_back_an_expired_trial_and_a_lapsed_subscription_fall_to_the_free_allowance()
    {
        var clock = Evaluate(Claims(), lastSeen: Now + 3 * 3600);
        var trial = Evaluate(Claims("trial", exp: Now - 1, trialEnd: Now - Day));
        var paid = Evaluate(Claims("paid", exp: Now - 1, paidEnd: Now - Day));
        // This token has expired but paid_end is still a day ahead, so the fallback asks for a
        // connection instead of saying the subscription ended.
        var stale = Evaluate(Claims("paid", exp: Now - 1, paidEnd: Now + Day));

        Assert.All([clock, trial, paid, stale], s => Assert.Equal(LicenseMode.Free, s.Mode));
        Assert.Contains("ساعة الجهاز", clock.MessageAr);
        Assert.Contains("انتهت التجربة", trial.MessageAr);
        Assert.Contains("انتهى اشتراكك", paid.MessageAr);
        Assert.Contains("اتصل بالإنترنت", stale.MessageAr);
        // Last seen one hour ahead still passes while three hours falls back to free, so the
        // tolerance lies between the two.
        Assert.Equal(LicenseMode.Full, Evaluate(Claims(), lastSeen: Now + 3600).Mode);   // within the clock's tolerance
    }

    [Fact]
    public void Only_an_unchanged_token_of_the_expected_type_signed_by_a_known_key_verifies()
    {
        var token = Signer.Sign(new { plan = "paid" }, "omr-lic");
        var parts = token.Split('.');
        // Keeps the header and the signature but swaps in a different payload.
        var changed = $"{parts[0]}.{Base64Url.Encode("""{"plan":"free"}"""u8)}.{parts[2]}";

        Assert.Equal("""{"plan":"paid"}""", Jws.Verify(token, Signer.Ring, "omr-lic"));
        Assert.Null(Jws.Verify(changed, Signer.Ring, "omr-lic"));
        Assert.Null(Jws.Verify(token, Signer.Ring, "omr-rcpt"));
        Assert.Null(Jws.Verify(Signer.Sign(new { plan = "paid" }, "omr-lic", kid: "unknown"), Signer.Ring, "omr-lic"));
    }
}
