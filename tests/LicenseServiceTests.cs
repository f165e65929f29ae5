using System.Reflection;
using Xunit;
using ZalsaTia.Professional.Models;
using ZalsaTia.Professional.Services;

namespace ZalsaTia.Professional.Tests;

/// <summary>
/// The licence stays in force: no key is valid here, and a trial is only what the program's own
/// trial files say. The built-in test key is never used.
/// </summary>
public sealed class LicenseServiceTests : IDisposable
{
    private readonly LicenseService _service = new();

    public LicenseServiceTests() => RemoveTrialFiles();

    public void Dispose() => RemoveTrialFiles();

    /// <summary>The machine-wide copy may be written where the test user is allowed to.</summary>
    private static void RemoveTrialFiles()
    {
        if (File.Exists(AppPaths.TrialPath))
        {
            File.Delete(AppPaths.TrialPath);
        }

        if (Directory.Exists(AppPaths.ProgramDataFolderPath))
        {
            Directory.Delete(AppPaths.ProgramDataFolderPath, recursive: true);
        }
    }

    private static IEnumerable<string> TrialFiles() =>
        new[] { AppPaths.TrialPath, AppPaths.ProgramDataTrialPath }.Where(File.Exists);

    [Fact]
    public async Task KeysAreRefusedAndNothingIsLicensed()
    {
        Assert.Equal("Enter a license key.", _service.Validate("  ").Message);
        var refused = await _service.ValidateAndActivateAsync("abcd-efgh-ijkl-mnop");
        Assert.False(refused.IsValid);
        Assert.Equal("The license key is not valid.", refused.Message);

        Assert.False(_service.IsLicensed(new AppSettings { License = { LicenseKey = "ABCD-EFGH" } }));
        Assert.False((await _service.GetSavedLicenseStatusAsync()).IsValid);
        Assert.Equal("License: Unlicensed", _service.GetLicenseDisplayText(new AppSettings()));
    }

    [Fact]
    public void TrialStartsOnceExpiresAndATamperedFileIsIgnored()
    {
        Assert.False(_service.GetTrialStatus().Exists);

        var started = _service.StartTrial();
        Assert.True(started.IsActive);
        Assert.Equal(started.Trial!.StartedUtc, _service.StartTrial().Trial!.StartedUtc);
        Assert.Equal("License: Trial - 14 days remaining", _service.GetLicenseDisplayText(new AppSettings()));

        // The trial files are rewritten through the program's own signing, ended a day ago.
        var encode = typeof(LicenseService).GetMethod("EncodeTrialEnvelope", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var ended = new TrialFile { TrialKey = LicenseService.TrialKey, StartedUtc = DateTime.UtcNow.AddDays(-15), ExpiresUtc = DateTime.UtcNow.AddDays(-1) };
        foreach (var path in TrialFiles())
        {
            File.WriteAllText(path, (string)encode.Invoke(_service, [ended])!);
        }

        var expired = _service.GetTrialStatus();
        Assert.True(expired.Exists);
        Assert.False(expired.IsActive);
        Assert.Equal("License: Unlicensed", _service.GetLicenseDisplayText(new AppSettings()));

        // Changing the payload breaks the signature, so the file no longer counts.
        foreach (var path in TrialFiles())
        {
            var text = File.ReadAllText(path);
            var payloadStart = text.IndexOf("\"Payload\": \"", StringComparison.Ordinal) + 12;
            File.WriteAllText(path, text[..payloadStart] + (text[payloadStart] == 'A' ? 'B' : 'A') + text[(payloadStart + 1)..]);
        }

        Assert.False(_service.GetTrialStatus().Exists);
    }
}
