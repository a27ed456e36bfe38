using System;

namespace Mode.Metrics.Windows;

/// <summary>
/// Time and delayed callbacks sit behind an interface so callers can supply their own clock.
/// </summary>
internal interface IClock
{
    DateTimeOffset Now { get; }

    /// <summary>Run <paramref name="action"/> after <paramref name="delay"/> unless disposed first.</summary>
    IDisposable Schedule(TimeSpan delay, Action action);
}
