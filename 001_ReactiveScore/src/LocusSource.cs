using System;
using System.Collections.Generic;
using System.Reflection;
using RenriMex.ModLoader;

namespace ReactiveScore;

/// <summary>
/// Reads another mod's published state off the WorldStateBroker. The capability
/// id is matched by name or by "/locus-state" suffix (highest version wins), then
/// machinePresence is read through the payload type's public fields or
/// properties. With no such capability registered it reads as silence.
/// </summary>
public sealed class LocusSource : IMoodSource
{
    public const string CapabilityName = "locus-state";

    /// <summary>
    /// The payload's ascensionClock, captured from the last read; not mapped
    /// to a mood axis.
    /// </summary>
    public float AscensionClock { get; private set; }

    /// <summary>
    /// The payload's contractVersion (0 when absent).
    /// </summary>
    public int ContractVersion { get; private set; }

    /// <summary>
    /// Test override over the same axis the broker drives.
    /// Null = read the broker.
    /// </summary>
    public double? Force;

    private MethodInfo _query;
    private object _id;
    private MemberInfo _presence;   // field or property
    private MemberInfo _clock;      // ascensionClock - optional
    private MemberInfo _version;    // contractVersion - optional
    /// <summary>
    /// Counts reads left before Bind tries again; it starts at zero so the first read binds at
    /// once.
    /// </summary>
    private int _rebindCountdown;

    public MoodAxis Axis { get { return MoodAxis.Machine; } }
    public bool Bound { get { return _query != null; } }
    public string BoundId { get; private set; }

    public bool TryRead(out double target)
    {
        if (Force.HasValue) { target = Force.Value; return true; }
        target = 0.0;
        try
        {
            // Unbound reads return false, so the machine axis takes no reading until a capability
            // appears.
            if (_query == null && !Bind()) return false;
            object payload = _query.Invoke(WorldStateBroker.Instance, new object[] { _id });
            // Bound but nothing published is a real reading of silence, unlike an unbound read.
            if (payload == null) return true;   // bound, nothing published
            ContractVersion = ReadInt(_version, payload);
            AscensionClock = ReadFloat(_clock, payload);
            float p = ReadFloat(_presence, payload);
            // machinePresence is clamped into the axis range; a missing or null value reads as 0.
            target = Math.Max(0.0, Math.Min(1.0, p));
            return true;
        }
        catch (Exception e) { Log.Error("locus: read", e); _query = null; return false; }
    }

    private bool Bind()
    {
        // The countdown decrements on every read, so after a failed bind Bind runs again only
        // after 50 skipped reads.
        if (_rebindCountdown-- > 0) return false;
        _rebindCountdown = 50;   // retry later rather than on every read
        try
        {
            WorldStateBroker b = WorldStateBroker.Instance;
            IReadOnlyList<CapabilityId> all = b.RegisteredCapabilities();
            CapabilityId? id = null;
            // Matches "locus-state" exactly or as the last path part, case-insensitively; among
            // several, the highest Version is kept.
            foreach (CapabilityId c in all)
                if (string.Equals(c.Name, CapabilityName, StringComparison.OrdinalIgnoreCase) ||
                    c.Name.EndsWith("/" + CapabilityName, StringComparison.OrdinalIgnoreCase))
                    if (id == null || c.Version > id.Value.Version) id = c;
            // Most games run without the other mod, so this returns quietly without a log line.
            if (id == null) return false;   // mod absent - the common case

            if (!b.TryGetPayloadType(id.Value, out Type pt) || pt == null)
            { Log.Warn("locus: " + id + " registered but the broker reports no payload type"); return false; }

            // Query is generic over the payload type, closed here with the type the broker
            // reports.
            MethodInfo open = typeof(WorldStateBroker).GetMethod("Query",
                BindingFlags.Instance | BindingFlags.Public);
            _query = open.MakeGenericMethod(pt);
            _id = id.Value;
            _presence = Member(pt, "machinePresence");
            _clock = Member(pt, "ascensionClock");
            _version = Member(pt, "contractVersion");
            // Without machinePresence there is nothing to map; the binding is dropped and retried
            // after the countdown.
            if (_presence == null)
            {
                Log.Warn("locus: payload " + pt.Name + " has no machinePresence — contract drift, staying at the floor");
                _query = null;
                return false;
            }
            BoundId = id.ToString();
            Log.Info("locus: bound " + BoundId + " payload=" + pt.FullName + " (machinePresence" + (_clock != null ? ", ascensionClock" : "") + (_version != null ? ", contractVersion" : "") + ")");
            return true;
        }
        catch (Exception e) { Log.Error("locus: bind", e); return false; }
    }

    private static MemberInfo Member(Type t, string name)
    {
        // IgnoreCase lets a payload named MachinePresence or machinePresence both match.
        BindingFlags f = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
        var m = t.GetField(name, f);
        // Fields are looked up before properties; the cast lets the null field fall through to the
        // property lookup.
        return m ?? (MemberInfo)t.GetProperty(name, f);
    }

    private static float ReadFloat(MemberInfo m, object o)
    {
        if (m == null) return 0f;
        object v = m is FieldInfo fi ? fi.GetValue(o) : ((PropertyInfo)m).GetValue(o);
        // Convert accepts any numeric member type, such as double or int, not only float.
        return v == null ? 0f : Convert.ToSingle(v);
    }

    private static int ReadInt(MemberInfo m, object o)
    {
        if (m == null) return 0;
        object v = m is FieldInfo fi ? fi.GetValue(o) : ((PropertyInfo)m).GetValue(o);
        // A missing contractVersion member reads as 0, the documented absent value.
        return v == null ? 0 : Convert.ToInt32(v);
    }
}
