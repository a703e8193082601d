/*
 * Decides at each evaluation whether the app runs licensed, in trial or expired read-only.
 * Evaluate first tries the saved licence key, which must carry a valid ECDSA P-256 signature and
 * an unexpired date. Only when that fails does it read the trial marker, which is kept twice, in
 * the current user's registry and in a file in the data directory, each copy HMAC-signed.
 * TryActivate checks a typed key with the same routine, stores it and switches state at once.
 * After every change an empty property name is raised so bound views refresh all status
 * properties.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValvoVio.Models;

namespace ValvoVio.Services;

/// <summary>
/// Proefperiode + offline licentie.
/// Proefperiode: exacte 7 dagen vanaf eerste start; HMAC-beveiligd (registry + databestand).
/// Licentie: ECDSA P-256 handtekening; telt over een verlopen proefperiode heen.
/// </summary>
public sealed class LicenseService : ObservableObject
{
    /// <summary>
    /// Key for the HMAC over trial markers; a marker with a wrong tag is ignored as if it were
    /// absent.
    /// </summary>
    private static readonly byte[] TrialSecret = Encoding.UTF8.GetBytes("TRIAL_SECRET_PLACEHOLDER");
    /// <summary>
    /// SPKI-encoded public key used by VerifyKey; only keys signed with the matching private key
    /// pass.
    /// </summary>
    private const string PublicKeySpkiBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAErEL991BF/iFtBsibhGqsUvRFQUDCDd3YECwLABkRn4TZOfYSh8njgVKfuN/M5QkL7GgJOPjO2ifLYXK07tyglQ==";
    private const int TrialDays = 7;

    private const string RegPath = @"Software\MelmeRen";
    private const string RegValue = "Lic";
    /// <summary>
    /// Second copy of the trial marker, next to the registry value, so removing one copy alone does
    /// not restart the trial.
    /// </summary>
    private static string TrialFile => Path.Combine(AppPaths.DataDir, ".hktrial");

    public LicenseState State { get; private set; }
    public int TrialDaysRemaining { get; private set; }
    /// <summary>
    /// Editing stays allowed in the trial and licensed states; only Expired makes the app
    /// read-only.
    /// </summary>
    public bool CanEdit => State != LicenseState.Expired;
    public bool IsTrial => State == LicenseState.Trial;
    public bool IsLicensed => State == LicenseState.Licensed;
    public bool IsExpired => State == LicenseState.Expired;

    /// <summary>
    /// Dutch status line for the UI; the day count uses the singular for exactly one day.
    /// </summary>
    public string StatusText => State switch
    {
        LicenseState.Trial => $"Proefperiode — nog {TrialDaysRemaining} dag{(TrialDaysRemaining == 1 ? "" : "en")}",
        LicenseState.Licensed => LicenseeName.Length > 0 ? "Geregistreerd — " + LicenseeName : "Geregistreerd",
        _ => "Proefperiode verlopen — alleen-lezen",
    };

    public string LicenseeName { get; private set; } = "";
    public string LicenseeEmail { get; private set; } = "";
    public string LicenseExpiry { get; private set; } = "";

    public LicenseService() => Evaluate();

    public void Evaluate()
    {
        // A valid stored licence wins outright, and the trial marker is then neither read nor
        // updated.
        if (TryLoadLicense(out var n, out var e, out var x))
        {
            LicenseeName = n; LicenseeEmail = e; LicenseExpiry = x;
            State = LicenseState.Licensed;
        }
        else
        {
            EvaluateTrial();
        }
        // The empty property name tells bindings that every property may have changed, since State
        // drives all the derived flags and StatusText.
        OnPropertyChanged(string.Empty);
    }

    // MARK: Proefperiode

    private void EvaluateTrial()
    {
        // Trial days are counted in UTC from the first recorded start, so time zone changes do not
        // shift them.
        var now = DateTime.UtcNow;
        var start = ReadTrialStart(out var lastRun);
        // No readable marker in either store counts as a first run: the trial starts now and both
        // copies are written.
        if (start == null)
        {
            start = now;
            WriteTrialMarker(now, now);
        }
        else
        {
            // A clock earlier than the recorded start, or more than a day earlier than the latest
            // recorded run, counts as a clock set back and ends the trial at once; the one-day
            // margin allows small clock corrections.
            if (now < start.Value ||
                (lastRun != null && now < lastRun.Value.AddDays(-1)))
            {
                State = LicenseState.Expired;
                TrialDaysRemaining = 0;
                return;
            }
            // Keeps the original start but moves the last-run time forward, so later runs compare
            // against today.
            WriteTrialMarker(start.Value, now);
        }
        // Whole days elapsed, rounded down: a start at 10:00 on day 0 and now 09:00 on day 2 gives
        // 1.96 days, elapsed 1, remaining 6; from 10:00 on day 7 remaining is 0 and the trial is
        // expired.
        int elapsed = (int)Math.Floor((now - start.Value).TotalDays);
        int remaining = TrialDays - elapsed;
        if (remaining > 0)
        {
            State = LicenseState.Trial;
            TrialDaysRemaining = Math.Min(remaining, TrialDays);
        }
        else
        {
            State = LicenseState.Expired;
            TrialDaysRemaining = 0;
        }
    }

    /// <summary>
    /// Merges both stores so that deleting or rewriting one does not help: the earliest valid start
    /// and the latest valid last-run win, and both are null only when neither store holds a valid
    /// marker.
    /// </summary>
    private DateTime? ReadTrialStart(out DateTime? lastRun)
    {
        DateTime? best = null;
        DateTime? bestRun = null;
        foreach (var raw in new[] { ReadReg(), ReadFile() })
        {
            if (!TryParseMarker(raw, out var s, out var r)) continue;
            if (best == null || s < best.Value) best = s;
            if (bestRun == null || r > bestRun.Value) bestRun = r;
        }
        lastRun = bestRun;
        return best;
    }

    /// <summary>
    /// The marker format is startTicks|lastRunTicks|hex HMAC of the first two fields; any other
    /// field count or a tag mismatch is rejected before the numbers are parsed.
    /// </summary>
    private bool TryParseMarker(string? raw, out DateTime start, out DateTime last)
    {
        start = default; last = default;
        if (string.IsNullOrEmpty(raw)) return false;
        var parts = raw.Split('|');
        if (parts.Length != 3) return false;
        // Compares against Convert.ToHexString's uppercase form, exactly as WriteTrialMarker
        // produces it.
        if (Hmac(parts[0] + "|" + parts[1]) != parts[2]) return false;
        if (!long.TryParse(parts[0], out var ta) || !long.TryParse(parts[1], out var tb)) return false;
        start = new DateTime(ta, DateTimeKind.Utc);
        last = new DateTime(tb, DateTimeKind.Utc);
        return true;
    }

    /// <summary>
    /// Writes the same marker to both stores; each write swallows its own errors, so one failed
    /// store still leaves the other copy.
    /// </summary>
    private void WriteTrialMarker(DateTime start, DateTime lastRun)
    {
        var body = $"{start.Ticks}|{lastRun.Ticks}";
        var marker = body + "|" + Hmac(body);
        WriteReg(marker);
        WriteFile(marker);
    }

    private static string Hmac(string s)
    {
        using var h = new HMACSHA256(TrialSecret);
        return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(s)));
    }

    private static string? ReadReg()
    {
        // Any registry failure reads as no marker.
        try { using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath); return k?.GetValue(RegValue) as string; }
        catch { return null; }
    }

    private static void WriteReg(string v)
    {
        try { using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegPath); k?.SetValue(RegValue, v); }
        catch { /* best-effort */ }
    }

    private static string? ReadFile()
    {
        try { return File.Exists(TrialFile) ? File.ReadAllText(TrialFile) : null; }
        catch { return null; }
    }

    private static void WriteFile(string v)
    {
        try { Directory.CreateDirectory(AppPaths.DataDir); File.WriteAllText(TrialFile, v); } catch { }
    }

    // MARK: Licentie

    public bool TryActivate(string key, out string error)
    {
        // Null is treated as empty, and surrounding whitespace from pasting is removed before
        // verification.
        key = (key ?? "").Trim();
        if (!VerifyKey(key, out var data, out error)) return false;
        // The key is saved only after it has verified; if saving fails, the state stays unchanged
        // and the error is returned.
        try
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            // The raw key is stored rather than the decoded data, so every later Evaluate checks
            // the signature and expiry again.
            File.WriteAllText(AppPaths.LicenseFile, key);
        }
        catch (Exception ex)
        {
            error = "Kon de licentie niet opslaan: " + ex.Message;
            return false;
        }
        LicenseeName = data.Name;
        LicenseeEmail = data.Email;
        LicenseExpiry = data.Expires ?? "";
        State = LicenseState.Licensed;
        OnPropertyChanged(string.Empty);
        return true;
    }

    private bool TryLoadLicense(out string name, out string email, out string expiry)
    {
        name = email = expiry = "";
        // Any read or verification failure, including a missing file, makes Evaluate fall back to
        // the trial.
        try
        {
            if (!File.Exists(AppPaths.LicenseFile)) return false;
            var key = File.ReadAllText(AppPaths.LicenseFile).Trim();
            if (!VerifyKey(key, out var data, out _)) return false;
            name = data.Name;
            email = data.Email;
            expiry = data.Expires ?? "";
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// JSON body of a key; Expires is optional, and when it is absent there is no end date.
    /// </summary>
    private sealed record LicensePayload(string Name, string Email, string? Expires);

    /// <summary>
    /// The key layout is base64url(JSON payload), a dot, then base64url(signature); a dot at the
    /// very start or end fails at once.
    /// </summary>
    private static bool VerifyKey(string key, out LicensePayload payload, out string error)
    {
        payload = new LicensePayload("", "", null);
        error = "";
        int dot = key.IndexOf('.');
        if (dot <= 0 || dot >= key.Length - 1) { error = "Ongeldige licentiesleutel."; return false; }
        var payloadB64 = key[..dot];
        var sigB64 = key[(dot + 1)..];
        byte[] sig, data;
        try
        {
            sig = FromB64Url(sigB64);
            // The signature covers the ASCII text of the encoded payload rather than the decoded
            // JSON, so the payload is checked before it is parsed.
            data = Encoding.ASCII.GetBytes(payloadB64);
        }
        catch { error = "Ongeldige licentiesleutel."; return false; }
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeySpkiBase64), out _);
            // Expects a DER-encoded ECDSA signature over the SHA-256 hash of the data.
            if (!ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            {
                error = "De licentiesleutel is niet geldig."; return false;
            }
        }
        catch { error = "De licentiesleutel kon niet worden gecontroleerd."; return false; }

        try
        {
            var raw = FromB64Url(payloadB64);
            var json = Encoding.UTF8.GetString(raw);
            var p = JsonSerializer.Deserialize<LicensePayload>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (p == null) { error = "Ongeldige licentie-inhoud."; return false; }
            payload = p;
        }
        catch { error = "Ongeldige licentie-inhoud."; return false; }

        // An Expires text that cannot be parsed is passed over, so the key then has no end date;
        // otherwise only the date part is compared, so a key expiring today still works until the
        // UTC date moves past it.
        if (payload.Expires is { } exp && DateTime.TryParse(exp, out var expires) &&
            expires.Date < DateTime.UtcNow.Date)
        {
            error = "Deze licentie is verlopen."; return false;
        }
        return true;
    }

    /// <summary>
    /// Turns base64url into standard base64 and restores the padding: "abc" (length 3) gets one "="
    /// and "ab" gets two; a length of 1 mod 4 is left as it is, FromBase64String throws, and the
    /// callers catch it.
    /// </summary>
    private static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }
}
