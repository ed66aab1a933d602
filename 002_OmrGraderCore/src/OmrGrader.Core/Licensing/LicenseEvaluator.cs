namespace OmrGrader.Core.Licensing;

/// <summary>
/// The offline half of the license state machine: from the verified claims (the
/// signature is checked BEFORE this point — never on tampered bytes), the device
/// fingerprint, the clock and the protected high-water mark, decide what the
/// session does. Pure — no IO, no network, no storage.
///
/// <para>Rules, in order:</para>
/// <list type="number">
/// <item>No claims or an unknown shape → <see cref="LicenseMode.None"/>.</item>
/// <item>Claims of another binding (device fingerprint) → None.</item>
/// <item>A newer <c>min_app</c> than this build → <see cref="LicenseMode.UpdateRequired"/>.</item>
/// <item>Clock anomaly — the current time is more than
///       <see cref="ClockToleranceSeconds"/> behind the protected last-seen high-water
///       mark → <see cref="LicenseMode.Free"/>.</item>
/// <item>Claim window (nbf − tolerance .. exp): inside → the plan's own rules;
///       outside → <see cref="LicenseMode.Free"/>, with a message for a lapsed
///       trial (trial_end passed), a lapsed subscription (paid_end passed), or
///       otherwise a request to reconnect.</item>
/// </list>
/// </summary>
public static class LicenseEvaluator
{
    /// <summary>Seconds the device clock may sit behind the last seen wall-clock time
    /// before Free mode engages.</summary>
    public const long ClockToleranceSeconds = 2 * 60 * 60;

    public static LicenseState Evaluate(
        string verifiedPayload, string localFingerprint, long nowUtc, long lastSeenUtc, Version appVersion)
    {
        var claims = LicenseClaims.Parse(verifiedPayload);
        // Fields missing from the payload default to 0 or empty, so they fail these checks and
        // give None.
        if (claims == null || claims.Version != 1
            || claims.Issuer != LicenseClaims.ExpectedIssuer
            || claims.Audience != LicenseClaims.ExpectedAudience)
            return new LicenseState(LicenseMode.None, null, "لم تسجّل الدخول على هذا الجهاز. سجّل الدخول بحساب مُصحِّح البوابة.");

        if (!string.Equals(claims.Fingerprint, localFingerprint, StringComparison.Ordinal))
            return new LicenseState(LicenseMode.None, null, "الترخيص المحفوظ ليس لهذا الجهاز. سجّل الدخول بحسابك من جديد.");

        // An empty or unparseable min_app never forces an update.
        if (claims.MinAppVersion is { Length: > 0 } minApp
            && Version.TryParse(minApp, out var min)
            && appVersion < min)
            return new LicenseState(LicenseMode.UpdateRequired, claims, "هذا الإصدار من البرنامج قديم. حدّثه من صفحة التحميل لتتمكن من المسح.");

        // The last-seen mark can be up to two hours ahead of now. For example, with lastSeen
        // 100000, now 92799 gives Free and now 92800 passes.
        if (nowUtc + ClockToleranceSeconds < lastSeenUtc)
            return new LicenseState(LicenseMode.Free, claims,
                "ساعة الجهاز ترجع إلى الوراء: يعمل البرنامج بالحصة المجانية حتى تصحّح التاريخ والوقت وتتصل بالإنترنت.");

        // The tolerance applies only before nbf; exp is strict. At now == exp the claim has
        // already lapsed.
        if (nowUtc + ClockToleranceSeconds < claims.NotBefore || nowUtc >= claims.ExpiresAt)
        {
            // Plan and end time are checked together; a lapse with neither end passed asks the
            // user to reconnect.
            string message =
                claims.Plan == "trial" && claims.TrialEnd is long trialEnd && nowUtc >= trialEnd
                    ? $"انتهت التجربة المجانية. لك الآن {claims.FreeLimit} أوراق طلاب مجانًا كل فصل، وما زاد تظهر درجته بعد الاشتراك («حسابي» ← «الاشتراك والدفع»)."
                : claims.Plan == "paid" && claims.PaidEnd is long paidEnd && nowUtc >= paidEnd
                    ? "انتهى اشتراكك. جدّده من «حسابي» ← «الاشتراك والدفع»، ثم اضغط «تحديث الحالة الآن». يمكنك المسح الآن، وتظهر الدرجات الجديدة بعد التحقق."
                    : "اتصل بالإنترنت لتجديد التحقق من اشتراكك. يمكنك المسح الآن، وتظهر الدرجات الجديدة بعد التحقق.";
            return new LicenseState(LicenseMode.Free, claims, message);
        }

        // An unrecognised plan drops the claims entirely and returns None, not Free.
        return claims.Plan switch
        {
            "trial" => new LicenseState(LicenseMode.Full, claims, "الفترة التجريبية"),
            "paid" => new LicenseState(LicenseMode.Full, claims, "مشترك"),
            "free" => new LicenseState(
                LicenseMode.Free,
                claims,
                $"الحصة المجانية: استُعملت {claims.FreeUsed} من {claims.FreeLimit} أوراق هذا الفصل."),
            _ => new LicenseState(LicenseMode.None, null, "حالة الاشتراك غير معروفة. حدّث البرنامج."),
        };
    }

    /// <summary>
    /// True when the session should silently call /refresh: no claims at all, the
    /// refresh window has passed, or the claims have already lapsed.
    /// </summary>
    public static bool ShouldRefresh(LicenseClaims claims, long nowUtc)
        => claims == null || nowUtc >= claims.RefreshAfter || nowUtc >= claims.ExpiresAt;
}
