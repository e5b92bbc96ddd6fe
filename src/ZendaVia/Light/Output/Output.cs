/*
 * Defines the records a lighting output service receives, plus its session record and the channel
 * values of one universe. Arm, frame and blackout requests each pass the shared epoch, show and
 * core-session fields to SessionRequest.
 */
using ZendaVia.Light.Output;

// ── Request envelopes ──────────────────────────────────────────────────

internal record SessionRequest(
    string Epoch,
    string ShowId,
    string CoreSessionId);

/// <summary>
/// Repeats the three identity fields instead of deriving from SessionRequest, so it cannot be
/// passed where a SessionRequest is expected.
/// </summary>
internal record NodePreviewRequest(
    string Epoch,
    string ShowId,
    string CoreSessionId,
    NodePlan Plan,
    UniverseFrame[] Frames);

internal record ArmRequest(
    string Epoch,
    string ShowId,
    string CoreSessionId,
    string Destination,
    bool ReceiverConfigured) : SessionRequest(Epoch, ShowId, CoreSessionId);

internal record FrameRequest(
    string Epoch,
    string ShowId,
    string CoreSessionId,
    long Revision,
    UniverseFrame[] Frames) : SessionRequest(Epoch, ShowId, CoreSessionId);

internal record BlackoutRequest(
    string Epoch,
    string ShowId,
    string CoreSessionId,
    bool Value) : SessionRequest(Epoch, ShowId, CoreSessionId);

namespace ZendaVia.Light.Output
{
    /// <summary>
    /// Record equality compares Channels by array reference, so two frames holding equal values in
    /// separate arrays are not equal.
    /// </summary>
    internal sealed record UniverseFrame(
        int Universe,
        int[] Channels);

    /// <summary>
    /// Adds Token and Origin to the request identity fields.
    /// </summary>
    internal sealed record LightingSession(
        string Token,
        string Epoch,
        string Origin,
        string ShowId,
        string CoreSessionId);
}
