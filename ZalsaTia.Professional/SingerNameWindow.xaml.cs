using System.Globalization;
using System.Windows;

namespace ZalsaTia.Professional;

/// <summary>
/// Asks for a singer name with an optional key and tempo change. Hidden fields keep their initial
/// values, so callers can read all three properties either way.
/// </summary>
public partial class SingerNameWindow : Window
{
    /// <summary>
    /// All four bounds are inclusive, and the error messages quote them, so a change here changes
    /// the text shown.
    /// </summary>
    private const int MinimumKeyChange = -5;
    private const int MaximumKeyChange = 5;
    private const int MinimumTempoChangePercent = -50;
    private const int MaximumTempoChangePercent = 100;

    public SingerNameWindow(
        IReadOnlyList<string> knownSingers,
        string title,
        string prompt,
        string initialSingerName = "",
        int initialKeyChange = 0,
        int initialTempoChangePercent = 0,
        bool showKeyChangeField = true,
        bool showTempoChangeField = true,
        bool showSingerNameField = true)
    {
        InitializeComponent();
        Title = title;
        PromptTextBlock.Text = prompt;
        SingerNameComboBox.ItemsSource = knownSingers;
        SingerNameComboBox.Text = initialSingerName;
        // Both values are formatted with the culture that TryReadWholeNumber parses with, so an
        // unedited value such as -3 reads back unchanged.
        KeyChangeTextBox.Text = initialKeyChange.ToString(CultureInfo.CurrentCulture);
        TempoChangeTextBox.Text = initialTempoChangePercent.ToString(CultureInfo.CurrentCulture);
        SingerNamePanel.Visibility = showSingerNameField ? Visibility.Visible : Visibility.Collapsed;
        KeyChangePanel.Visibility = showKeyChangeField ? Visibility.Visible : Visibility.Collapsed;
        TempoChangePanel.Visibility = showTempoChangeField ? Visibility.Visible : Visibility.Collapsed;
        // Initial values are stored as given, with no range check. A hidden field therefore passes
        // its initial value through untouched, while the name is still trimmed, e.g. "  Lead "
        // becomes "Lead".
        SingerName = initialSingerName.Trim();
        KeyChange = initialKeyChange;
        TempoChangePercent = initialTempoChangePercent;
        // Focus waits for Loaded because the combo box cannot take focus earlier. A collapsed name
        // field is left unfocused.
        Loaded += (_, _) =>
        {
            if (showSingerNameField)
            {
                SingerNameComboBox.Focus();
            }
        };
    }

    /// <summary>The singer name as entered, trimmed.</summary>
    public string SingerName { get; private set; }

    /// <summary>Semitones, -5 to 5.</summary>
    public int KeyChange { get; private set; }

    /// <summary>Percent, -50 to 100.</summary>
    public int TempoChangePercent { get; private set; }

    /// <summary>
    /// Only visible fields are checked; the dialog stays open with a message until they are valid.
    /// </summary>
    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        var singerName = SingerNameComboBox.Text.Trim();
        // Starting from the current values lets a hidden field keep its value when the results are
        // assigned below.
        var keyChange = KeyChange;
        var tempoChangePercent = TempoChangePercent;
        string? error = null;

        // The checks stop at the first failure, so only one message shows at a time, name first,
        // then key, then tempo.
        if (SingerNamePanel.Visibility == Visibility.Visible && singerName.Length == 0)
        {
            error = "Enter a singer name.";
        }
        else if (KeyChangePanel.Visibility == Visibility.Visible &&
                 !TryReadWholeNumber(KeyChangeTextBox.Text, MinimumKeyChange, MaximumKeyChange, out keyChange))
        {
            error = $"Enter a key change from {MinimumKeyChange} to {MaximumKeyChange}.";
        }
        else if (TempoChangePanel.Visibility == Visibility.Visible &&
                 !TryReadWholeNumber(TempoChangeTextBox.Text, MinimumTempoChangePercent, MaximumTempoChangePercent, out tempoChangePercent))
        {
            error = $"Enter a tempo change from {MinimumTempoChangePercent} to {MaximumTempoChangePercent}.";
        }

        if (error is not null)
        {
            ErrorTextBlock.Text = error;
            ErrorTextBlock.Visibility = Visibility.Visible;
            return;
        }

        // A hidden name field leaves SingerName at its trimmed initial value.
        if (SingerNamePanel.Visibility == Visibility.Visible)
        {
            SingerName = singerName;
        }

        KeyChange = keyChange;
        TempoChangePercent = tempoChangePercent;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Only a leading sign is allowed: "+3" and "-5" pass, while "2.5", "1,000" and text that
    /// overflows int fail. For the tempo range, 100 is accepted and 101 rejected.
    /// </summary>
    private static bool TryReadWholeNumber(string text, int minimum, int maximum, out int value) =>
        int.TryParse(text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.CurrentCulture, out value) &&
        value >= minimum && value <= maximum;
}
