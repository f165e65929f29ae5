using System.Windows;
using ZalsaTia.Professional.Models;
using ZalsaTia.Professional.Services;

namespace ZalsaTia.Professional;

/// <summary>
/// The licence and trial gate: ShowDialog returns true through Continue, which is enabled only
/// while the program is licensed or a trial is running, and false through Exit or closing.
/// </summary>
public partial class LicenseWindow : Window
{
    private readonly AppSettings _settings;
    private readonly SettingsService _settingsService;
    private readonly LicenseService _licenseService = new();
    private bool _isLicensed;

    /// <summary>
    /// isLicensed is the caller's check of the saved licence, and statusMessage what that check
    /// reported.
    /// </summary>
    public LicenseWindow(AppSettings settings, SettingsService settingsService, bool isLicensed, string? statusMessage = null)
    {
        InitializeComponent();
        _settings = settings;
        _settingsService = settingsService;
        _isLicensed = isLicensed;
        HideAtStartupCheckBox.IsChecked = settings.HideLicensedStartupSplash;
        UpdateState();
        // An ended trial, which UpdateState reports, explains the gate better than the check's
        // message.
        if (string.IsNullOrEmpty(StatusTextBlock.Text))
        {
            StatusTextBlock.Text = statusMessage ?? string.Empty;
        }
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        ActivateButton.IsEnabled = false;
        StatusTextBlock.Text = "Activating...";
        try
        {
            var validation = await _licenseService.ValidateAndActivateAsync(LicenseKeyTextBox.Text);
            if (!validation.IsValid)
            {
                StatusTextBlock.Text = validation.Message;
                return;
            }

            _licenseService.ApplyValidatedLicense(_settings, validation);
            _settingsService.Save(_settings);
            _isLicensed = true;
            StatusTextBlock.Text = "License activated.";
        }
        finally
        {
            ActivateButton.IsEnabled = true;
            UpdateState();
        }
    }

    private void StartTrialButton_Click(object sender, RoutedEventArgs e)
    {
        var trial = _licenseService.StartTrial();
        StatusTextBlock.Text = trial.IsActive
            ? $"Trial started: {LicenseService.FormatRemainingTime(trial.Remaining)} remaining."
            : "The trial period has ended.";
        UpdateState();
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        // The start-up choice applies only to a licensed copy; a trial always shows this window.
        if (_isLicensed)
        {
            _settings.HideLicensedStartupSplash = HideAtStartupCheckBox.IsChecked == true;
            _settingsService.Save(_settings);
        }

        DialogResult = true;
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void UpdateState()
    {
        var trial = _licenseService.GetTrialStatus();
        LicenseTextBlock.Text = _licenseService.GetLicenseDisplayText(_settings);
        StartTrialButton.IsEnabled = !_isLicensed && !trial.Exists;
        ContinueButton.IsEnabled = _isLicensed || trial.IsActive;
        HideAtStartupCheckBox.Visibility = _isLicensed ? Visibility.Visible : Visibility.Collapsed;
        if (!_isLicensed && trial.Exists && !trial.IsActive && string.IsNullOrEmpty(StatusTextBlock.Text))
        {
            StatusTextBlock.Text = "The trial period has ended. Enter a license key to continue.";
        }
    }
}
