/*
 * Holds one background-music track, identified by its file path and title. It raises
 * PropertyChanged when its playing flag flips, so a bound view can mark the current track.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZalsaTia.Professional.Models;

public sealed class BackgroundMusicEntry : INotifyPropertyChanged
{
    private bool _isCurrentlyPlaying;

    public required string FilePath { get; init; }

    public required string TrackTitle { get; init; }

    public bool IsCurrentlyPlaying
    {
        get => _isCurrentlyPlaying;
        set
        {
            // Assigning the same value again raises no event, which avoids redundant refreshes.
            if (_isCurrentlyPlaying == value)
            {
                return;
            }

            _isCurrentlyPlaying = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
