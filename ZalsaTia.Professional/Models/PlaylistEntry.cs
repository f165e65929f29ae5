/*
 * A bindable playlist row holding the singer, the track, where it comes from, key and tempo
 * changes, duration, and played, favorite and comment state. Most setters go through SetField,
 * which raises PropertyChanged only on an actual change. DurationSeconds does its own clamping and
 * also notifies DurationDisplay, because that text is computed from it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZalsaTia.Professional.Models;

public sealed class PlaylistEntry : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private int _index;
    private string _singerName = string.Empty;
    private string _trackTitle = string.Empty;
    private string _filePath = string.Empty;
    private PlaylistSourceType _sourceType;
    private string _sourceReference = string.Empty;
    private string _sourceDisplay = string.Empty;
    private string _previewImageUrl = string.Empty;
    private int _keyChange;
    private int _tempoChangePercent;
    private double _durationSeconds;
    private bool _hasBeenPlayed;
    private bool _isFavorite;
    private string _comment = string.Empty;

    public int Index { get => _index; set => SetField(ref _index, value); }
	public required string SingerName { get => _singerName; set => SetField(ref _singerName, value); }
	public required string TrackTitle { get => _trackTitle; set => SetField(ref _trackTitle, value); }
	public required string FilePath { get => _filePath; set => SetField(ref _filePath, value); }
	public PlaylistSourceType SourceType { get => _sourceType; set => SetField(ref _sourceType, value); }
	public string SourceReference { get => _sourceReference; set => SetField(ref _sourceReference, value); }
	public string SourceDisplay { get => _sourceDisplay; set => SetField(ref _sourceDisplay, value); }
    public string PreviewImageUrl { get => _previewImageUrl; set => SetField(ref _previewImageUrl, value); }
    public int KeyChange { get => _keyChange; set => SetField(ref _keyChange, value); }
    public int TempoChangePercent { get => _tempoChangePercent; set => SetField(ref _tempoChangePercent, value); }
    public double DurationSeconds
    {
        get => _durationSeconds;
        set
        {
            // Negative values clamp to 0. Changes smaller than a thousandth of a second are
            // ignored, so setting 120.0004 after 120 raises nothing.
            var normalized = Math.Max(0, value);
            if (Math.Abs(_durationSeconds - normalized) < 0.001)
            {
                return;
            }

            _durationSeconds = normalized;
            // Both notifications are needed because DurationDisplay has no setter that could raise
            // its own.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DurationSeconds)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DurationDisplay)));
        }
    }
    /// <summary>
    /// Zero shows "--:--". Under an hour the format is minutes and seconds, so 95 s gives "01:35".
    /// From an hour up, hours are added, so 3725 s gives "1:02:05".
    /// </summary>
    public string DurationDisplay => DurationSeconds <= 0
        ? "--:--"
        : TimeSpan.FromSeconds(DurationSeconds).TotalHours >= 1
            ? TimeSpan.FromSeconds(DurationSeconds).ToString(@"h\:mm\:ss")
            : TimeSpan.FromSeconds(DurationSeconds).ToString(@"mm\:ss");
    public bool HasBeenPlayed { get => _hasBeenPlayed; set => SetField(ref _hasBeenPlayed, value); }
    public bool IsFavorite { get => _isFavorite; set => SetField(ref _isFavorite, value); }
    /// <summary>
    /// Null becomes empty before the comparison, so assigning null to an empty comment raises no
    /// event.
    /// </summary>
    public string Comment { get => _comment; set => SetField(ref _comment, value ?? string.Empty); }

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
