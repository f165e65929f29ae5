/*
 * Tracks one playback state, starting at Idle, and lets it change only along a fixed table of
 * allowed moves. Callers can check a move with CanTransitionTo and apply it with TransitionTo,
 * which throws for any move the table does not list.
 */
namespace ZalsaTia.Professional.Core.Playback;

public sealed class PlaybackStateMachine
{
    /// <summary>
    /// Keyed by the current state, each array lists the only states that may follow it; no state
    /// lists itself, so a request to re-enter the current state is refused rather than ignored.
    /// </summary>
    private static readonly IReadOnlyDictionary<PlaybackState, PlaybackState[]> AllowedTransitions =
        new Dictionary<PlaybackState, PlaybackState[]>
        {
            [PlaybackState.Idle] = new[] { PlaybackState.Previewing, PlaybackState.Queued, PlaybackState.PlayingBackground },
            [PlaybackState.Previewing] = new[] { PlaybackState.Idle, PlaybackState.Queued, PlaybackState.PlayingKaraoke },
            [PlaybackState.Queued] = new[] { PlaybackState.Idle, PlaybackState.PlayingKaraoke, PlaybackState.Stopping },
            [PlaybackState.PlayingKaraoke] = new[] { PlaybackState.Paused, PlaybackState.Transitioning, PlaybackState.Stopping },
            [PlaybackState.PlayingBackground] = new[] { PlaybackState.Idle, PlaybackState.Paused, PlaybackState.Transitioning },
            [PlaybackState.Paused] = new[] { PlaybackState.PlayingKaraoke, PlaybackState.PlayingBackground, PlaybackState.Stopping },
            [PlaybackState.Stopping] = new[] { PlaybackState.Idle, PlaybackState.Transitioning },
            [PlaybackState.Transitioning] = new[] { PlaybackState.Idle, PlaybackState.PlayingBackground, PlaybackState.Queued }
        };

    public PlaybackState CurrentState { get; private set; } = PlaybackState.Idle;

    public bool CanTransitionTo(PlaybackState nextState) =>
        AllowedTransitions.TryGetValue(CurrentState, out var allowed) && allowed.Contains(nextState);

    public void TransitionTo(PlaybackState nextState)
    {
        if (!CanTransitionTo(nextState))
        {
            throw new InvalidOperationException($"Cannot transition from {CurrentState} to {nextState}.");
        }

        CurrentState = nextState;
    }
}
