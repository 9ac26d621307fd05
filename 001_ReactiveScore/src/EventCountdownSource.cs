using System;
using Ascent.Worlds;

namespace ReactiveScore;

/// <summary>
/// The dread ramp: reads WorldEventManager.ScheduledEventDec/.ScheduledEventTime
/// and raises the [0,1] level linearly over the last WindowHours before the
/// scheduled event, capped at Cap. Nothing scheduled reads as quiet.
/// </summary>
public sealed class EventCountdownSource : IMoodSource
{
    public double WindowHours = 3.0;   // ramp start
    public double Cap = 0.6;           // level at the event time

    /// <summary>
    /// Test override so the dread axis can be driven without waiting for a
    /// scheduled event. Null = read the world.
    /// </summary>
    public double? Force;

    public MoodAxis Axis { get { return MoodAxis.Dread; } }

    public bool TryRead(out double target)
    {
        if (Force.HasValue) { target = Force.Value; return true; }
        target = 0.0;
        try
        {
            World w = World.Active;
            if (w == null || w.WorldEventManager == null) return false;
            WorldEventManager wem = w.WorldEventManager;
            // Returning true with target 0 pulls the axis down to quiet instead of leaving it
            // where it was.
            if (wem.ScheduledEventDec == null) return true;   // nothing scheduled: quiet
            // Time of day in hours, 0 to under 24; the scheduled time is compared on the same
            // daily clock.
            double nowHours = w.Time.CurrentTime.TotalHours % 24.0;
            double eta = wem.ScheduledEventTime - nowHours;
            // An hour earlier than now on the daily clock is the event's hour tomorrow (due after
            // midnight), so the ramp runs over the hours that are really left.
            if (eta < 0.0) eta += 24.0;
            // With WindowHours 3 and Cap 0.6, an event 1.5 h away gives 0.6 × (1 − 0.5) = 0.3, and
            // 3 h or more gives 0.
            target = Cap * Math.Max(0.0, Math.Min(1.0, 1.0 - eta / WindowHours));
            return true;
        }
        catch (Exception e) { Log.Error("countdown source", e); return false; }
    }
}
