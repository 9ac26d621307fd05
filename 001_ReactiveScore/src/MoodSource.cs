using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace ReactiveScore;

// Sources produce a number for one mood axis; an absent capability means TryRead false and
// the caller holds its axis.
public interface IMoodSource
{
    /// <summary>
    /// The axis this source's reading feeds.
    /// </summary>
    MoodAxis Axis { get; }
    bool TryRead(out double target);
}

// Reads ONE channel out of a published services map - so the wire can be tested with a plain
// dictionary of the documented keys, no engine process needed.
public sealed class WeatherSource : IMoodSource
{
    public const string RegistryKey = "renrimex.native.capabilities";
    public const string CapabilityKey = "renrimex.world/weather@1";

    public MoodAxis Axis { get; }

    /// <summary>
    /// An injectable reader, so tests can pass a plain map; the default reads the engine registry.
    /// </summary>
    private readonly System.Func<IDictionary<string, object>> _read;
    /// <summary>
    /// Static, so every instance reports through the same hook.
    /// </summary>
    public static System.Action<string> Trace;   // what the source read, each time it changes
    private string _seen;

    // Weather feeds two axes only: ash or dread.
    public WeatherSource(MoodAxis axis, System.Func<IDictionary<string, object>> read = null)
    {
        if (axis != MoodAxis.Ash && axis != MoodAxis.Dread)
            throw new System.ArgumentException("weather feeds ash and dread only", nameof(axis));
        Axis = axis;
        _read = read ?? ReadRegistry;
    }

    public bool TryRead(out double target)
    {
        target = 0;
        IDictionary<string, object> r;
        // Any failure in the reader counts as an absent capability.
        try { r = _read(); } catch { return false; }
        if (r == null) { Note($"weather {Axis}: no report (Weather absent, or no map)"); return false; }
        target = Axis == MoodAxis.Ash ? AshOf(r) : DreadOf(r);
        // A Severe value that is not a string counts as calm.
        string severe = r.TryGetValue("Severe", out var s) ? s as string : null;
        // Rounding to 0.1 keeps small drifts from producing new trace lines.
        Note($"weather {Axis}: {(string.IsNullOrEmpty(severe) ? "no storm" : severe)}, {System.Math.Round(target, 1):0.0}");
        return true;
    }

    private void Note(string what)
    {
        if (what == _seen) return;                 // literally ONE line per change, not per frame
        _seen = what;
        Trace?.Invoke(what);
    }

    // Whether any of the given beds actually consumes ash.
    public static bool FeedsAsh(IEnumerable<BedProfile> beds)
    {
        if (beds == null) return false;
        foreach (BedProfile b in beds)
        {
            if (b == null) continue;
            if (b.Profile.Ash > 0) return true;
        }
        return false;
    }

    // The Ash channel: the reading's own ash level.
    public static double AshOf(IDictionary<string, object> r) => Clamp(Num(r, "Ash"));

    // Storms carry dread, calm carries none.
    public static double DreadFor(string severe)
    {
        switch (severe)
        {
            case "AshStorm": return 0.50;
            case "Blizzard": return 0.45;
            case "Thunderstorm": return 0.40;
            case "AcidRain": return 0.40;
            case "DustStorm": return 0.35;
            case "ColdSnap":
            case "HeatWave": return 0.20;
            default: return 0;
        }
    }

    // A storm's dread, scaled by its strength.
    public static double DreadOf(IDictionary<string, object> r)
    {
        string severe = r.TryGetValue("Severe", out var s) ? s as string : null;   // null = calm
        if (string.IsNullOrEmpty(severe)) return 0;
        // Blizzard at strength 0.5 gives 0.225 dread. A present but unparseable strength reads as
        // 0, so dread is 0.
        double strength = r.ContainsKey("SevereStrength") ? Num(r, "SevereStrength") : 1;  // absent = full strength, not calm
        return Clamp(strength * DreadFor(severe));
    }

    public static IDictionary<string, object> ReadRegistry()
    {
        var registry = System.AppDomain.CurrentDomain.GetData(RegistryKey) as IDictionary;
        if (registry == null) return null;         // the engine hasn't published yet
        object provider;
        // Locking the map itself keeps this read from interleaving with writers that lock the same
        // object.
        lock (registry) provider = registry.Contains(CapabilityKey) ? registry[CapabilityKey] : null;
        // Only a Func<object> returning IDictionary<string, object> yields a map; anything else
        // yields null.
        return (provider is System.Func<object> f ? f() : null) as IDictionary<string, object>;
    }

    private static double Num(IDictionary<string, object> r, string key)
    {
        if (!r.TryGetValue(key, out var v) || v == null) return 0;
        // Invariant culture, so a string like "0.5" parses the same in every locale.
        try { return System.Convert.ToDouble(v, CultureInfo.InvariantCulture); }
        catch { return 0; }
    }

    /// <summary>
    /// NaN and negatives become 0; anything above 1, infinity included, becomes 1.
    /// </summary>
    private static double Clamp(double v) => double.IsNaN(v) || v < 0 ? 0 : v > 1 ? 1 : v;
}
