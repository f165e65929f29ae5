/*
 * Immutable set of six media capability flags with value-based equality.
 */
namespace ZalsaTia.Professional.Core.Media;

public sealed record MediaCapabilities(
    bool CanPreview,
    bool CanPlay,
    bool SupportsKeyChange,
    bool SupportsTempoChange,
    bool SupportsAutoCue,
    bool CanBeMarkedPlayed);
