/*
 * Validates license keys, activates and rechecks them against a remote license API, stores the
 * outcome as a JSON license file, and tracks a signed trial period. A key passes through Validate
 * (codec check, then the built-in test key). After that, either ValidateAndActivateAsync or
 * GetSavedLicenseStatusAsync posts it through PostLicenseRequestAsync, and SaveLicense writes the
 * server's answer together with a machine hash. A saved license is rechecked online only once its
 * NextOnlineCheckUtc has passed, and a network failure then falls back to an offline grace window
 * measured from that time. Trial state is written as the same HMAC-signed envelope to two files
 * and a per-user registry value, and on read the copy that expires earliest wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using ZalsaTia.Professional.Core.Licensing;
using ZalsaTia.Professional.Models;

namespace ZalsaTia.Professional.Services;

public sealed class LicenseService
{
    /// <summary>
    /// Validate accepts this key only after the codec has rejected the input. Both activation paths
    /// then return success for it without contacting the server.
    /// </summary>
    public const string UniversalTestLicenseKey = "KJP2-TEST-UNIVERSAL-2026-ALNOBEX";
    public const string UniversalTestLicenseEmail = "test-license@alnobex.local";
    public const string UniversalTestVersionScope = "2.x";
    public static readonly TimeSpan TrialDuration = TimeSpan.FromDays(14);
    /// <summary>
    /// Every trial payload embeds this value, and DecodeTrialEnvelope discards any payload whose
    /// TrialKey does not match it exactly (ordinal comparison).
    /// </summary>
    public const string TrialKey = "KJP2-TRIAL-14-DAY";
    private const string TrialRegistryKeyPath = @"Software\AlnoBex\ZalsaTia Professional";
    private const string TrialRegistryValueName = "Trial";
    /// <summary>
    /// Used for the license file and the trial envelope. The base64 trial payload itself is
    /// serialized with default options.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };
    /// <summary>
    /// Added to NextOnlineCheckUtc. If the next check was due at time T and the server cannot be
    /// reached, the license stays usable until T plus 14 days.
    /// </summary>
    private static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromDays(14);
    private static readonly Uri LicenseApiBaseUri = new("https://license-server.example/api/");
    /// <summary>
    /// Signs and verifies every trial envelope. With a different key, all stored markers fail
    /// verification and GetTrialStatus reports that no trial has started.
    /// </summary>
    private static readonly byte[] TrialHmacKey = Encoding.UTF8.GetBytes("TRIAL_HMAC_KEY_PLACEHOLDER");
    /// <summary>
    /// Shared by every request. When the 20-second timeout elapses, HttpClient throws
    /// TaskCanceledException, which IsNetworkFailure counts as a network failure.
    /// </summary>
    private static readonly HttpClient LicenseHttpClient = new()
    {
        BaseAddress = LicenseApiBaseUri,
        Timeout = TimeSpan.FromSeconds(20)
    };

    public LicenseValidationResult Validate(string? licenseKey)
    {
        // Normalizing first lets blank or whitespace-only input get its own message instead of a
        // codec error.
        var normalizedKey = LicenseKeyCodec.NormalizeLicenseKey(licenseKey);
        if (string.IsNullOrWhiteSpace(normalizedKey))
        {
            return LicenseValidationResult.Invalid("Enter a license key.");
        }

        var validation = LicenseKeyCodec.Validate(normalizedKey);
        if (validation.IsValid)
        {
            return LicenseValidationResult.Valid(
                validation.NormalizedKey,
                validation.Email,
                validation.VersionScope,
                validation.LicenseId.ToString("D"));
        }

        // The comparison runs on the normalized key and ignores case. The resulting id is the
        // empty GUID in "D" format.
        if (string.Equals(normalizedKey, UniversalTestLicenseKey, StringComparison.OrdinalIgnoreCase))
        {
            return LicenseValidationResult.Valid(
                normalizedKey,
                UniversalTestLicenseEmail,
                UniversalTestVersionScope,
                Guid.Empty.ToString("D"));
        }

        // Passes the codec's reason through to the caller.
        return LicenseValidationResult.Invalid(validation.Message);
    }

    /// <summary>
    /// Purely local: it checks the key stored in settings and never contacts the server or reads
    /// the license file.
    /// </summary>
    public bool IsLicensed(AppSettings settings)
    {
        var result = Validate(settings.License.LicenseKey);
        return result.IsValid;
    }

    /// <summary>
    /// Returns null when the file is missing, the JSON is unreadable, any exception occurs, or the
    /// stored key no longer passes Validate, so callers cannot tell these cases apart.
    /// </summary>
    public LicenseFile? LoadSavedLicense()
    {
        try
        {
            if (!File.Exists(AppPaths.LicensePath))
            {
                return null;
            }

            var json = File.ReadAllText(AppPaths.LicensePath);
            var licenseFile = JsonSerializer.Deserialize<LicenseFile>(json, _jsonOptions);
            if (licenseFile is null)
            {
                return null;
            }

            return Validate(licenseFile.LicenseKey).IsValid ? licenseFile : null;
        }
        catch
        {
            return null;
        }
    }

    public bool HasSavedLicense()
    {
        return LoadSavedLicense() is not null;
    }

    /// <summary>
    /// Decides whether the saved license may be used now, contacting the server only when the
    /// license has never been activated or its next check is due.
    /// </summary>
    public async Task<SavedLicenseStatus> GetSavedLicenseStatusAsync()
    {
        var savedLicense = LoadSavedLicense();
        if (savedLicense is null)
        {
            return SavedLicenseStatus.Invalid("No saved license was found.");
        }

        var validation = Validate(savedLicense.LicenseKey);
        if (!validation.IsValid)
        {
            return SavedLicenseStatus.Invalid(validation.Message);
        }

        // The test key is accepted as saved, with no online check and no grace rules.
        if (string.Equals(validation.NormalizedKey, UniversalTestLicenseKey, StringComparison.OrdinalIgnoreCase))
        {
            return SavedLicenseStatus.Valid(savedLicense);
        }

        var now = DateTime.UtcNow;
        // With an activation id and a next check still in the future, no request is sent. For
        // example, a check due tomorrow returns Valid immediately.
        if (!string.IsNullOrWhiteSpace(savedLicense.ActivationId) && savedLicense.NextOnlineCheckUtc > now)
        {
            return SavedLicenseStatus.Valid(savedLicense);
        }

        try
        {
            // An empty activation id means SaveLicense ran without a server response, so the key
            // is activated from scratch. Otherwise it is rechecked using the saved machine hash.
            var activation = string.IsNullOrWhiteSpace(savedLicense.ActivationId)
                ? await ActivateLicenseAsync(validation).ConfigureAwait(false)
                : await CheckLicenseAsync(validation, savedLicense.MachineHash).ConfigureAwait(false);

            // Overwrites the file with fresh activation data. The reload falls back to the old
            // object if reading the new file fails. Exceptions other than rejections and network
            // failures, such as an IO error here, propagate to the caller.
            SaveLicense(validation, activation);
            var refreshedLicense = LoadSavedLicense() ?? savedLicense;
            return SavedLicenseStatus.Valid(refreshedLicense);
        }
        catch (LicenseActivationRejectedException ex)
        {
            // A 400, 403 or 404 answer ends validity at once, with no offline grace.
            return SavedLicenseStatus.Invalid(ex.Message);
        }
        catch (Exception ex) when (IsNetworkFailure(ex))
        {
            // Grace applies only when a next check time was recorded; see IsWithinOfflineGrace.
            if (!IsWithinOfflineGrace(savedLicense))
            {
                return SavedLicenseStatus.Invalid("License validation is required. Connect to the internet and restart the application.");
            }

            // The message shows the grace end as a short date.
            return SavedLicenseStatus.Valid(
                savedLicense,
                $"License server unavailable. Offline grace is active until {savedLicense.NextOnlineCheckUtc.Add(OfflineGracePeriod):d}.");
        }
    }

    /// <summary>
    /// Validates locally, then activates online and saves the license file only when the server
    /// accepts. The test key returns valid without writing a file.
    /// </summary>
    public async Task<LicenseValidationResult> ValidateAndActivateAsync(string? licenseKey)
    {
        var validation = Validate(licenseKey);
        if (!validation.IsValid)
        {
            return validation;
        }

        // The test key skips activation entirely.
        if (string.Equals(validation.NormalizedKey, UniversalTestLicenseKey, StringComparison.OrdinalIgnoreCase))
        {
            return validation;
        }

        try
        {
            var activation = await ActivateLicenseAsync(validation).ConfigureAwait(false);
            SaveLicense(validation, activation);
            return validation;
        }
        catch (LicenseActivationRejectedException ex)
        {
            return LicenseValidationResult.Invalid(ex.Message);
        }
        catch (HttpRequestException ex) when (ex.StatusCode.HasValue)
        {
            // Only an HttpRequestException that carries a status code reaches here, namely a
            // non-rejection server answer from PostLicenseRequestAsync such as a 500. This filter
            // must come before the general network filter, or server errors would get the
            // connection message.
            return LicenseValidationResult.Invalid("Online activation failed: " + ex.Message);
        }
        catch (Exception ex) when (IsNetworkFailure(ex))
        {
            // Transport failures, timeouts and unparseable responses all end here.
            return LicenseValidationResult.Invalid("The license key is valid, but online activation failed. Check the internet connection and try again.");
        }
    }

    /// <summary>
    /// With several valid markers, the earliest expiry wins, and StartedUtc breaks ties. For
    /// example, a file expiring in 3 days and a registry value expiring in 10 days give 3 days
    /// remaining.
    /// </summary>
    public TrialStatus GetTrialStatus()
    {
        var trials = LoadSavedTrials();
        if (trials.Count == 0)
        {
            return TrialStatus.NotStarted();
        }

        var trial = trials
            .OrderBy(trial => trial.ExpiresUtc)
            .ThenBy(trial => trial.StartedUtc)
            .First();

        var remaining = trial.ExpiresUtc - DateTime.UtcNow;
        // Exactly zero remaining counts as expired.
        if (remaining <= TimeSpan.Zero)
        {
            return TrialStatus.Expired(trial);
        }

        return TrialStatus.Active(trial, remaining);
    }

    /// <summary>
    /// Returns any existing trial unchanged, even an expired one, so a trial cannot be restarted
    /// while a valid marker remains. Otherwise it writes a new marker to all three stores.
    /// </summary>
    public TrialStatus StartTrial()
    {
        var existingTrial = GetTrialStatus();
        if (existingTrial.Exists)
        {
            return existingTrial;
        }

        var now = DateTime.UtcNow;
        var trialFile = new TrialFile
        {
            TrialKey = TrialKey,
            StartedUtc = now,
            ExpiresUtc = now.Add(TrialDuration)
        };

        SaveTrialMarkers(trialFile);
        // Reports the full duration even if some of the marker writes failed silently.
        return TrialStatus.Active(trialFile, TrialDuration);
    }

    /// <summary>
    /// Ignores invalid results. Without an activation, the times are written as DateTime.MinValue
    /// and the activation id as empty, so the next GetSavedLicenseStatusAsync activates online.
    /// MaxActivations then defaults to 5 and ActiveActivations to 0.
    /// </summary>
    public void SaveLicense(LicenseValidationResult validation, LicenseActivationResponse? activation = null)
    {
        if (!validation.IsValid)
        {
            return;
        }

        // A failure while writing the file is not caught and reaches the caller.
        Directory.CreateDirectory(AppPaths.AppDataFolderPath);
        var licenseFile = new LicenseFile
        {
            LicenseKey = validation.NormalizedKey,
            LicensedEmail = validation.Email,
            VersionScope = validation.VersionScope,
            LicenseId = validation.LicenseId,
            ActivationId = activation?.ActivationId ?? string.Empty,
            MachineHash = activation is not null ? GetMachineHash() : string.Empty,
            ActivatedUtc = DateTime.UtcNow,
            LastOnlineCheckUtc = activation is not null ? DateTime.UtcNow : DateTime.MinValue,
            NextOnlineCheckUtc = activation?.NextCheckUtc.ToUniversalTime().UtcDateTime ?? DateTime.MinValue,
            MaxActivations = activation?.MaxActivations ?? 5,
            ActiveActivations = activation?.ActiveActivations ?? 0,
            ActivationToken = activation?.ActivationToken ?? string.Empty
        };

        var json = JsonSerializer.Serialize(licenseFile, _jsonOptions);
        File.WriteAllText(AppPaths.LicensePath, json);
    }

    /// <summary>
    /// Precedence: a saved license file comes first. Next, if the settings key is invalid, an
    /// active trial or "Unlicensed" is shown. Last comes the valid settings key.
    /// </summary>
    public string GetLicenseDisplayText(AppSettings settings)
    {
        var savedLicense = LoadSavedLicense();
        if (savedLicense is not null)
        {
            return $"License: Perpetual - Licensed to {savedLicense.LicensedEmail} - Valid for version {savedLicense.VersionScope}";
        }

        var validation = Validate(settings.License.LicenseKey);
        if (!validation.IsValid)
        {
            var trialStatus = GetTrialStatus();
            if (!trialStatus.IsActive)
            {
                return "License: Unlicensed";
            }

            return $"License: Trial - {FormatRemainingTime(trialStatus.Remaining)} remaining";
        }

        return $"License: Perpetual - Licensed to {validation.Email} - Valid for version {validation.VersionScope}";
    }

    /// <summary>
    /// Copies the accepted key data into settings. ActivatedUtc is set only when it is null, so
    /// applying a key again keeps the first activation time.
    /// </summary>
    public void ApplyValidatedLicense(AppSettings settings, LicenseValidationResult validation)
    {
        if (!validation.IsValid)
        {
            return;
        }

        settings.License.LicenseKey = validation.NormalizedKey;
        settings.License.LicensedEmail = validation.Email;
        settings.License.LicensedVersionScope = validation.VersionScope;
        settings.License.ActivatedUtc ??= DateTime.UtcNow;
    }

    /// <summary>
    /// Activation always sends the hash of the current machine.
    /// </summary>
    private async Task<LicenseActivationResponse> ActivateLicenseAsync(LicenseValidationResult validation)
    {
        return await PostLicenseRequestAsync(
                "activate-license",
                validation,
                GetMachineHash())
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reuses the saved hash, so the identity the server registered still matches even if the
    /// machine name, which is part of the hash, has changed.
    /// </summary>
    private async Task<LicenseActivationResponse> CheckLicenseAsync(LicenseValidationResult validation, string savedMachineHash)
    {
        var machineHash = string.IsNullOrWhiteSpace(savedMachineHash)
            ? GetMachineHash()
            : savedMachineHash;

        return await PostLicenseRequestAsync("check-license", validation, machineHash).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts the key, machine hash, device name and app version. Success requires a 2xx status, a
    /// parsed body, and either Activated or Valid set to true. Invalid JSON in the body throws
    /// JsonException.
    /// </summary>
    private static async Task<LicenseActivationResponse> PostLicenseRequestAsync(
        string endpoint,
        LicenseValidationResult validation,
        string machineHash)
    {
        var request = new
        {
            licenseKey = validation.NormalizedKey,
            machineHash,
            deviceName = Environment.MachineName,
            appVersion = GetAppVersion()
        };

        using var response = await LicenseHttpClient.PostAsJsonAsync(endpoint, request).ConfigureAwait(false);
        var activation = await response.Content.ReadFromJsonAsync<LicenseActivationResponse>().ConfigureAwait(false);
        if (response.IsSuccessStatusCode && activation is not null && (activation.Activated || activation.Valid))
        {
            return activation;
        }

        var message = activation?.Message;
        if (string.IsNullOrWhiteSpace(message))
        {
            // For example, a 500 with no message becomes "License server returned 500 Internal
            // Server Error.".
            message = $"License server returned {(int)response.StatusCode} {response.ReasonPhrase}.";
        }

        // Only these codes count as definitive rejections. Every other case throws
        // HttpRequestException with its status code. For example, a 200 with both flags false
        // fails activation with "Online activation failed", while during a saved-status check it
        // counts as a network failure and falls into the grace rules.
        if (response.StatusCode is
            HttpStatusCode.BadRequest or
            HttpStatusCode.Forbidden or
            HttpStatusCode.NotFound)
        {
            throw new LicenseActivationRejectedException(message);
        }

        throw new HttpRequestException(message, null, response.StatusCode);
    }

    /// <summary>
    /// MinValue means no online check was ever recorded, so there is no grace. Otherwise the
    /// license stays usable up to NextOnlineCheckUtc plus the grace period.
    /// </summary>
    private static bool IsWithinOfflineGrace(LicenseFile licenseFile)
    {
        return licenseFile.NextOnlineCheckUtc != DateTime.MinValue &&
               DateTime.UtcNow <= licenseFile.NextOnlineCheckUtc.Add(OfflineGracePeriod);
    }

    private static bool IsNetworkFailure(Exception ex)
    {
        // JsonException is included so that an unparseable server reply is treated like an
        // unreachable server.
        return ex is HttpRequestException or TaskCanceledException or JsonException;
    }

    /// <summary>
    /// Hashes the machine GUID and the machine name joined by "|" with SHA-256, giving 64 lowercase
    /// hex characters.
    /// </summary>
    private static string GetMachineHash()
    {
        var machineText = ReadMachineGuid() + "|" + Environment.MachineName;
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(machineText));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Falls back to the machine name, in which case the hashed text is the name on both sides of
    /// "|".
    /// </summary>
    private static string ReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch
        {
            return Environment.MachineName;
        }
    }

    private static string GetAppVersion()
    {
        // The fixed string is used only when the assembly carries no version.
        return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "2.0.5";
    }

    /// <summary>
    /// Rounds up to whole days: 1.2 days gives "2 days", 0.5 days gives "1 day", and zero or
    /// negative gives "expired".
    /// </summary>
    public static string FormatRemainingTime(TimeSpan remaining)
    {
        if (remaining <= TimeSpan.Zero)
        {
            return "expired";
        }

        var days = (int)Math.Ceiling(remaining.TotalDays);
        return days == 1 ? "1 day" : $"{days} days";
    }

    /// <summary>
    /// Markers that are missing, unreadable or fail verification are skipped, so the list holds
    /// zero to three entries.
    /// </summary>
    private List<TrialFile> LoadSavedTrials()
    {
        var trials = new List<TrialFile>();
        AddTrialIfValid(trials, LoadTrialFromFile(AppPaths.TrialPath));
        AddTrialIfValid(trials, LoadTrialFromFile(AppPaths.ProgramDataTrialPath));
        AddTrialIfValid(trials, LoadTrialFromRegistry());
        return trials;
    }

    private static void AddTrialIfValid(List<TrialFile> trials, TrialFile? trialFile)
    {
        if (trialFile is not null)
        {
            trials.Add(trialFile);
        }
    }

    /// <summary>
    /// The catch also absorbs FormatException from bad base64 and JsonException from
    /// DecodeTrialEnvelope.
    /// </summary>
    private TrialFile? LoadTrialFromFile(string path)
    {
        try
        {
            return File.Exists(path)
                ? DecodeTrialEnvelope(File.ReadAllText(path))
                : null;
        }
        catch
        {
            return null;
        }
    }

    private TrialFile? LoadTrialFromRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(TrialRegistryKeyPath);
            var encoded = key?.GetValue(TrialRegistryValueName) as string;
            return encoded is null ? null : DecodeTrialEnvelope(encoded);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The same envelope goes to all three stores. Each write swallows its own failure, so a trial
    /// may end up recorded in only some of them.
    /// </summary>
    private void SaveTrialMarkers(TrialFile trialFile)
    {
        var envelopeJson = EncodeTrialEnvelope(trialFile);
        SaveTrialFile(AppPaths.TrialPath, envelopeJson);
        SaveTrialFile(AppPaths.ProgramDataTrialPath, envelopeJson);
        SaveTrialRegistryValue(envelopeJson);
    }

    private static void SaveTrialFile(string path, string envelopeJson)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            // Assumes the path contains a directory part.
            Directory.CreateDirectory(directory!);
            File.WriteAllText(path, envelopeJson, Encoding.UTF8);
        }
        catch
        {
        }
    }

    private static void SaveTrialRegistryValue(string envelopeJson)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(TrialRegistryKeyPath);
            key?.SetValue(TrialRegistryValueName, envelopeJson, RegistryValueKind.String);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The payload is the trial serialized as JSON, encoded as UTF-8 and then base64. The signature
    /// covers the base64 text, not the raw JSON.
    /// </summary>
    private string EncodeTrialEnvelope(TrialFile trialFile)
    {
        var payloadJson = JsonSerializer.Serialize(trialFile);
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson));
        var signature = SignTrialPayload(payload);
        var envelope = new TrialEnvelope
        {
            Algorithm = "HMAC-SHA3-256",
            Payload = payload,
            Signature = signature
        };

        return JsonSerializer.Serialize(envelope, _jsonOptions);
    }

    /// <summary>
    /// Returns null on a wrong algorithm label, an empty field, a signature mismatch or a wrong
    /// TrialKey. Malformed base64 or JSON throws instead.
    /// </summary>
    private TrialFile? DecodeTrialEnvelope(string envelopeJson)
    {
        var envelope = JsonSerializer.Deserialize<TrialEnvelope>(envelopeJson, _jsonOptions);
        if (envelope is null ||
            !string.Equals(envelope.Algorithm, "HMAC-SHA3-256", StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(envelope.Payload) ||
            string.IsNullOrWhiteSpace(envelope.Signature))
        {
            return null;
        }

        var expectedSignature = Convert.FromBase64String(SignTrialPayload(envelope.Payload));
        var actualSignature = Convert.FromBase64String(envelope.Signature);
        // FixedTimeEquals also returns false when the lengths differ, so a truncated signature is
        // rejected.
        if (!CryptographicOperations.FixedTimeEquals(expectedSignature, actualSignature))
        {
            return null;
        }

        var payloadJson = Encoding.UTF8.GetString(Convert.FromBase64String(envelope.Payload));
        var trialFile = JsonSerializer.Deserialize<TrialFile>(payloadJson);
        // A payload that deserializes to null fails this check as well.
        if (!string.Equals(trialFile?.TrialKey, TrialKey, StringComparison.Ordinal))
        {
            return null;
        }

        return trialFile;
    }

    /// <summary>
    /// Signs the UTF-8 bytes of the base64 string and returns the signature as base64.
    /// </summary>
    private static string SignTrialPayload(string payload)
    {
        var payloadBytes = Encoding.UTF8.GetBytes(payload);
        var signature = PortableSha3.Hmac256(TrialHmacKey, payloadBytes);
        return Convert.ToBase64String(signature);
    }

    /// <summary>
    /// The stored wire shape: an algorithm label, the base64 payload and the base64 signature.
    /// </summary>
    private sealed class TrialEnvelope
    {
        public string Algorithm { get; set; } = string.Empty;
        public string Payload { get; set; } = string.Empty;
        public string Signature { get; set; } = string.Empty;
    }
}

/// <summary>
/// Three states: not started (Exists false), active (with time remaining), and expired (Exists
/// true, IsActive false, Remaining zero).
/// </summary>
public sealed class TrialStatus
{
    private TrialStatus(bool exists, bool isActive, TrialFile? trial, TimeSpan remaining)
    {
        Exists = exists;
        IsActive = isActive;
        Trial = trial;
        Remaining = remaining;
    }

    public bool Exists { get; }
    public bool IsActive { get; }
    public TrialFile? Trial { get; }
    public TimeSpan Remaining { get; }

    public static TrialStatus NotStarted()
    {
        return new TrialStatus(false, false, null, TimeSpan.Zero);
    }

    public static TrialStatus Active(TrialFile trial, TimeSpan remaining)
    {
        return new TrialStatus(true, true, trial, remaining);
    }

    public static TrialStatus Expired(TrialFile trial)
    {
        return new TrialStatus(true, false, trial, TimeSpan.Zero);
    }
}

/// <summary>
/// Invalid results carry empty strings for every key field. Valid results always carry the message
/// "License accepted.".
/// </summary>
public sealed class LicenseValidationResult
{
    private LicenseValidationResult(
        bool isValid,
        string message,
        string normalizedKey,
        string email,
        string versionScope,
        string licenseId)
    {
        IsValid = isValid;
        Message = message;
        NormalizedKey = normalizedKey;
        Email = email;
        VersionScope = versionScope;
        LicenseId = licenseId;
    }

    public bool IsValid { get; }
    public string Message { get; }
    public string NormalizedKey { get; }
    public string Email { get; }
    public string VersionScope { get; }
    public string LicenseId { get; }

    public static LicenseValidationResult Valid(string normalizedKey, string email, string versionScope, string licenseId)
    {
        return new LicenseValidationResult(
            isValid: true,
            message: "License accepted.",
            normalizedKey: normalizedKey,
            email: email,
            versionScope: versionScope,
            licenseId: licenseId);
    }

    public static LicenseValidationResult Invalid(string message)
    {
        return new LicenseValidationResult(false, message, string.Empty, string.Empty, string.Empty, string.Empty);
    }
}

/// <summary>
/// License is null exactly when IsValid is false.
/// </summary>
public sealed class SavedLicenseStatus
{
    private SavedLicenseStatus(bool isValid, string message, LicenseFile? license)
    {
        IsValid = isValid;
        Message = message;
        License = license;
    }

    public bool IsValid { get; }
    public string Message { get; }
    public LicenseFile? License { get; }

    public static SavedLicenseStatus Valid(LicenseFile license, string message = "License accepted.")
    {
        return new SavedLicenseStatus(true, message, license);
    }

    public static SavedLicenseStatus Invalid(string message)
    {
        return new SavedLicenseStatus(false, message, null);
    }
}

/// <summary>
/// Deserialized with the web defaults of ReadFromJsonAsync, so property names match without regard
/// to case. A missing NextCheckUtc becomes DateTime.MinValue in SaveLicense, which means no grace
/// and an online check the next time the status is read.
/// </summary>
public sealed class LicenseActivationResponse
{
    public bool Activated { get; set; }
    public bool Valid { get; set; }
    public string Message { get; set; } = string.Empty;
    public string LicenseId { get; set; } = string.Empty;
    public string ActivationId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string VersionScope { get; set; } = string.Empty;
    public string ActivationToken { get; set; } = string.Empty;
    public int MaxActivations { get; set; }
    public int ActiveActivations { get; set; }
    public DateTimeOffset NextCheckUtc { get; set; }
}

/// <summary>
/// Marks a definitive server rejection (400, 403 or 404), as opposed to a failure that may pass.
/// </summary>
public sealed class LicenseActivationRejectedException : Exception
{
    public LicenseActivationRejectedException(string message) : base(message)
    {
    }
}
