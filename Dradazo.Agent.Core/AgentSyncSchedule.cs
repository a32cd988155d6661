/*
 * Limits automatic sync to one attempt per interval; Reset makes the next call eligible at once.
 */
namespace Dradazo.Agent.Core;

public sealed class AgentSyncSchedule
{
    public DateTimeOffset NextAttempt { get; private set; } = DateTimeOffset.MinValue;

    public bool BeginAttempt(AgentConfiguration configuration, DateTimeOffset now)
    {
        if (!configuration.AutomaticSyncEnabled || !string.IsNullOrWhiteSpace(configuration.OfflineLicense) || now < NextAttempt) return false;
        // The interval is clamped to 1–1440 minutes, so 0 becomes 1 minute and 5000 becomes one
        // day.
        NextAttempt = now.AddMinutes(Math.Clamp(configuration.SyncIntervalMinutes, 1, 1440));
        return true;
    }

    public void Reset() => NextAttempt = DateTimeOffset.MinValue;
}
