using System;
using System.Collections.Generic;
using System.Linq;

namespace ReactiveScore {
    public sealed class BedProfile {
        public string Id; public MoodVector Profile; public float Gain = 0.8f;
        public BedProfile(string id, MoodVector profile, float gain = 0.8f) { Id = id; Profile = profile; Gain = gain; }
    }
    public sealed class StingerDef {
        public string Id; public double CooldownSeconds; public double LengthSeconds;
        public bool ExemptFromGap; public float DuckDb = 4f;
        public StingerDef(string id, double cooldownSeconds, double lengthSeconds, bool exemptFromGap = false, float duckDb = 4f) {
            Id = id; CooldownSeconds = cooldownSeconds; LengthSeconds = lengthSeconds; ExemptFromGap = exemptFromGap; DuckDb = duckDb;
        }
        /// <summary>
        /// The duck lasts one second past the cue. Example: a 5 s stinger ducks for 6 s.
        /// </summary>
        public float DuckSeconds => (float)(LengthSeconds + 1.0);
    }
    public sealed class EventMapping {
        public string Event;
        public readonly List<KeyValuePair<MoodAxis, double>> Impulses = new List<KeyValuePair<MoodAxis, double>>();
        public string StingerId;
        public EventMapping(string evt, string stingerId = null) { Event = evt; StingerId = stingerId; }
        public EventMapping Impulse(MoodAxis axis, double amount) { Impulses.Add(new KeyValuePair<MoodAxis, double>(axis, amount)); return this; }
    }
    public sealed class ScoreConfig {
        /// <summary>
        /// Indexed by (int)MoodAxis. Slot 0 is Safety, as Integrate uses it for the safety floor
        /// and tau.
        /// </summary>
        public readonly double[] Floor = { 1.0, 0.0, 0.0, 0.0, 0.3, 0.0, 0.0 };
        public readonly double[] Tau = { 10.0, 0.5, 6.0, 7200, 14400, 30.0, 30.0 };
        public double LossWeight = 0.5, Margin = 0.15, DwellMinSeconds = 45.0;
        public string CombatBedId = "Bed_Combat";
        public double CombatEnter = 0.6, CombatExit = 0.3, CombatExitHoldSeconds = 8.0, AllClearMinCombatSeconds = 10.0;
        public float FadeInSeconds = 4f, FadeOutSeconds = 6f, CombatFadeInSeconds = 1.5f;
        public double StingerGapSeconds = 10.0;
        public string BreachStingerId = "Stinger_Breach", AllClearStingerId = "Stinger_AllClear";
    }

    /// <summary>
    /// The documented defaults, used only when no Score decs are parsed (the dec system is the
    /// schema; these are just a fully populated catalog to start from).
    /// Track ids are file stems; the file is looked up as {AssetsDir}/{id}.ogg.
    /// </summary>
    public static class SheetDefaults {
        public static List<BedProfile> Beds() => new List<BedProfile> {
            new BedProfile("Bed_Calm",     MoodVector.Of(MoodAxis.Safety, 0.8, MoodAxis.Hope, 0.3)),
            new BedProfile("Bed_Unease",   MoodVector.Of(MoodAxis.Safety, 0.4, MoodAxis.Dread, 0.4)),
            new BedProfile("Bed_Hum",      MoodVector.Of(MoodAxis.Dread, 0.8, MoodAxis.Machine, 0.7)),
            new BedProfile("Bed_Combat",   MoodVector.Of(MoodAxis.Violence, 0.8, MoodAxis.Dread, 0.5)),
            new BedProfile("Bed_Grief",    MoodVector.Of(MoodAxis.Loss, 0.9, MoodAxis.Hope, 0.2)),
            new BedProfile("Bed_Reprieve", MoodVector.Of(MoodAxis.Hope, 0.8, MoodAxis.Safety, 0.6)),
            new BedProfile("Bed_Ashfall",  MoodVector.Of(MoodAxis.Ash, 0.8, MoodAxis.Dread, 0.4)),
        };
        public static List<StingerDef> Stingers() => new List<StingerDef> {
            new StingerDef("Stinger_HorizonDust", 60, 5, exemptFromGap: true),
            new StingerDef("Stinger_Breach", 20, 3, exemptFromGap: true),
            new StingerDef("Stinger_Bell", 30, 8),
            new StingerDef("Stinger_CleanBurn", 30, 6),
            new StingerDef("Stinger_Unclean", 60, 5),
            new StingerDef("Stinger_Find", 20, 4),
            new StingerDef("Stinger_Clock", 300, 7),
            new StingerDef("Stinger_GoneDark", 300, 6),
            new StingerDef("Stinger_AllClear", 30, 5),
            new StingerDef("Stinger_LocusPing", 10, 2),
        };
        public static List<EventMapping> Events() => new List<EventMapping> {
            new EventMapping("RaidIncoming", "Stinger_HorizonDust").Impulse(MoodAxis.Dread, 0.6),
            new EventMapping("ColonistDied", "Stinger_Bell").Impulse(MoodAxis.Loss, 0.9),
            new EventMapping("Burial", "Stinger_Bell").Impulse(MoodAxis.Loss, 0.3),
            new EventMapping("PyreLit", "Stinger_CleanBurn").Impulse(MoodAxis.Hope, 0.2),
            new EventMapping("CorpseUnattended", "Stinger_Unclean").Impulse(MoodAxis.Loss, 0.2),
            new EventMapping("ReclaimRisen", "Stinger_Unclean").Impulse(MoodAxis.Dread, 0.3),
            new EventMapping("HarvestFailed", null).Impulse(MoodAxis.Loss, 0.4),
            new EventMapping("DestinationDiscovered", "Stinger_Find").Impulse(MoodAxis.Hope, 0.3),
            new EventMapping("CacheFound", "Stinger_Find").Impulse(MoodAxis.Hope, 0.3),
            new EventMapping("Rescue", null).Impulse(MoodAxis.Hope, 0.5),
            new EventMapping("Harvest", null).Impulse(MoodAxis.Hope, 0.4),
            new EventMapping("LocusAscensionThreshold", "Stinger_Clock").Impulse(MoodAxis.Dread, 0.3),
            new EventMapping("LocusBaseDeserted", "Stinger_GoneDark").Impulse(MoodAxis.Loss, 0.3),
            new EventMapping("LocusChronicleBeat", "Stinger_LocusPing"),
        };
    }

    // ---- Dec bindings: the author's values, parsed by the engine's Dec system ----
    // Vectors are serializable classes with one field per axis; per-event impulses are rows of {Event,Stinger,Impulse}.

    public sealed class AxisProfile {
        public float safety, violence, dread, loss, hope, ash, machine;
        public MoodVector ToVector() => MoodVector.Of(
            MoodAxis.Safety, safety, MoodAxis.Violence, violence, MoodAxis.Dread, dread,
            MoodAxis.Loss, loss, MoodAxis.Hope, hope, MoodAxis.Ash, ash, MoodAxis.Machine, machine);
        public IEnumerable<KeyValuePair<MoodAxis, double>> NonZero() {
            MoodVector v = ToVector();
            for (int i = 0; i < MoodVector.Count; i++)
                if (v[(MoodAxis)i] != 0) yield return new KeyValuePair<MoodAxis, double>((MoodAxis)i, v[(MoodAxis)i]);
        }
    }

    public class ScoreBedDec : Dec.Dec {
        public string Track;                  // one take: file under the assets directory
        public List<string> Tracks;           // takes: a bed may have several
        public AxisProfile Profile;
        public float LoopOffsetSeconds;       // dead air at the head of the file to hide each loop jump
        public float Gain = 0.8f;
    }
    public class ScoreStingerDec : Dec.Dec {
        public string Track;                  // file under the assets directory
        public bool ExemptFromGap;
        public float CooldownSeconds = 30f, LengthSeconds = 5f, DuckDb = 4f;
    }
    public class RadioTrackDec : Dec.Dec {
        public string Track;                  // file under the assets directory
        public string Label;
        public string Era;
        public List<string> Tags;
    }
    public sealed class ScoreEventRow {
        public string Event;
        public string Stinger;
        public AxisProfile Impulse;
    }
    public class ScoreEventMapDec : Dec.Dec {
        public List<ScoreEventRow> Map;
    }

    /// <summary>
    /// Reads the registered Score Decs. Each bed and stinger Dec carries its own Track, resolved
    /// against the assets directory.
    ///
    /// If no bed decs are present, fall back to the sheet defaults and the conventional
    /// {id}.ogg file names. If some ARE present they win and lists without decs stay empty.
    /// </summary>
    public static class ScoreDecBinder {
        public sealed class Bound {
            public string Source;
            public List<BedProfile> Beds = new List<BedProfile>();
            public List<StingerDef> Stingers = new List<StingerDef>();
            public List<EventMapping> Events = new List<EventMapping>();
            public List<KeyValuePair<string, string>> Tracks = new List<KeyValuePair<string, string>>();
            public List<KeyValuePair<string, string>> Radio = new List<KeyValuePair<string, string>>();
            /// <summary>Track id -> seconds of dead air at the head of its file (hides the loop jump).</summary>
            public Dictionary<string, double> LoopOffsets = new Dictionary<string, double>(StringComparer.Ordinal);
            /// <summary>Bed id -> its candidate take ids, in the order declared. Beds with one take are absent.</summary>
            public Dictionary<string, List<string>> Takes = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            /// <summary>Song track id -> its on-screen label (falls back to the id when absent).</summary>
            public Dictionary<string, string> SongLabels = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public static Bound Bind(string assetsDir) {
            Bound b = new Bound();
            try {
                int bedN = 0;
                foreach (ScoreBedDec d in Dec.Database<ScoreBedDec>.List) {
                    bedN++;
                    // A bed dec without a Profile gets the zero vector, not the floors.
                    b.Beds.Add(new BedProfile(d.DecName, d.Profile == null ? default : d.Profile.ToVector(), d.Gain));
                    if (d.Tracks != null && d.Tracks.Count > 0) {
                        List<string> ids = new List<string>();
                        for (int k = 0; k < d.Tracks.Count; k++) {
                            // Takes get ids of the form "Name#1", "Name#2", numbered from 1. A bed
                            // with a Tracks list ignores its single Track field.
                            string id = d.DecName + "#" + (k + 1);
                            ids.Add(id);
                            b.Tracks.Add(new KeyValuePair<string, string>(id, System.IO.Path.Combine(assetsDir, d.Tracks[k])));
                        }
                        b.Takes[d.DecName] = ids;
                    } else if (!string.IsNullOrEmpty(d.Track)) {
                        b.Tracks.Add(new KeyValuePair<string, string>(d.DecName, System.IO.Path.Combine(assetsDir, d.Track)));
                    }
                    if (d.LoopOffsetSeconds > 0) b.LoopOffsets[d.DecName] = d.LoopOffsetSeconds;
                }
                foreach (ScoreStingerDec decl in Dec.Database<ScoreStingerDec>.List) {
                    b.Stingers.Add(new StingerDef(decl.DecName, decl.CooldownSeconds, decl.LengthSeconds, decl.ExemptFromGap, decl.DuckDb));
                    if (!string.IsNullOrEmpty(decl.Track))
                        b.Tracks.Add(new KeyValuePair<string, string>(decl.DecName, System.IO.Path.Combine(assetsDir, decl.Track)));
                }
                foreach (ScoreEventMapDec map in Dec.Database<ScoreEventMapDec>.List) {
                    if (map.Map == null) continue;
                    foreach (ScoreEventRow row in map.Map) {
                        if (string.IsNullOrEmpty(row.Event)) continue;
                        EventMapping em = new EventMapping(row.Event, string.IsNullOrEmpty(row.Stinger) ? null : row.Stinger);
                        if (row.Impulse != null)
                            foreach (KeyValuePair<MoodAxis, double> imp in row.Impulse.NonZero()) em.Impulse(imp.Key, imp.Value);
                        b.Events.Add(em);
                    }
                }
                foreach (RadioTrackDec r in Dec.Database<RadioTrackDec>.List) {
                    if (string.IsNullOrEmpty(r.Track)) continue;
                    b.Radio.Add(new KeyValuePair<string, string>(r.DecName, System.IO.Path.Combine(assetsDir, r.Track)));
                    b.SongLabels[r.DecName] = string.IsNullOrEmpty(r.Label) ? r.DecName : r.Label;
                }

                // Defaults apply only when no bed decs parsed. Stinger or event decs without bed
                // decs are then replaced entirely.
                if (bedN == 0) {
                    // No bed decs at all: adopt the whole sheet and the conventional .ogg names.
                    b.Beds = SheetDefaults.Beds(); b.Stingers = SheetDefaults.Stingers(); b.Events = SheetDefaults.Events();
                    // Track paths are added to any the stinger decs already registered, so a
                    // stinger id can appear twice in Tracks.
                    foreach (BedProfile bp in b.Beds) b.Tracks.Add(new KeyValuePair<string, string>(bp.Id, System.IO.Path.Combine(assetsDir, bp.Id + ".ogg")));
                    foreach (StingerDef s in b.Stingers) b.Tracks.Add(new KeyValuePair<string, string>(s.Id, System.IO.Path.Combine(assetsDir, s.Id + ".ogg")));
                    b.Source = "sheet defaults (no ScoreBedDec parsed)";
                } else {
                    b.Source = "decs";
                }

                // With no RadioTrackDec at all, every .ogg under Songs/ becomes a radio track named after its file.
                if (b.Radio.Count == 0 && System.IO.Directory.Exists(System.IO.Path.Combine(assetsDir, "Songs"))) {
                    string[] files = System.IO.Directory.GetFiles(System.IO.Path.Combine(assetsDir, "Songs"), "*.ogg");
                    // Ordinal sort keeps the radio order the same across file systems.
                    Array.Sort(files, StringComparer.Ordinal);
                    foreach (string f in files) b.Radio.Add(new KeyValuePair<string, string>(System.IO.Path.GetFileNameWithoutExtension(f), f));
                }
            } catch (Exception e) { Log.Error("decs: bind", e); }

            // This also covers a throw partway through binding. Stingers and events parsed before
            // the throw are replaced too.
            if (b.Beds.Count == 0) { b.Beds = SheetDefaults.Beds(); b.Stingers = SheetDefaults.Stingers(); b.Events = SheetDefaults.Events();
                b.Source = "sheet defaults (bind threw)"; }
            return b;
        }
    }

    /// <summary>
    /// Selects the bed and schedules stingers from the mood vector. Pure engine: no Godot.
    /// One bed at a time; combat bed preempts unconditionally and is held to an exit edge.
    /// </summary>
    public sealed class ScoreDirector {
        public readonly ScoreConfig Config;
        readonly List<BedProfile> _beds;
        readonly Dictionary<string, StingerDef> _stingers = new Dictionary<string, StingerDef>(StringComparer.Ordinal);
        readonly Dictionary<string, EventMapping> _events = new Dictionary<string, EventMapping>(StringComparer.Ordinal);
        readonly List<IMoodSource>[] _sources = new List<IMoodSource>[MoodVector.Count];
        ISafetyShaping _shaping;
        readonly IMusicSink _sink;

        MoodVector _v, _target;                    // _target is this tick's asymptote, kept for Explain().
        bool _engaged;
        string _currentBedId; double _bedPlaySeconds;
        bool _inCombat; double _combatSecondsAtOrAboveEnter, _secondsBelowExit;
        string _pendingStinger; BedProfile _pendingBed; float _pendingFade;
        public double GameSeconds { get; private set; }
        public MoodVector Vector => _v;
        public MoodVector Target => _target;
        public bool Engaged => _engaged;
        public bool InCombat => _inCombat;
        public string CurrentBedId => _currentBedId;
        public double BedPlaySeconds => _bedPlaySeconds;
        public event Action<string, string> BedChanged;  // (old, new) - for instrumentation

        readonly double[] _lastDistance = new double[MoodVector.Count * 8 + 8];
        readonly Dictionary<string, double> _lastFired = new Dictionary<string, double>(StringComparer.Ordinal);
        double _lastAnyFired = double.NegativeInfinity;

        public ScoreDirector(IMusicSink sink, ScoreConfig config, IEnumerable<BedProfile> beds,
                             IEnumerable<StingerDef> stingers, IEnumerable<EventMapping> events) {
            _sink = sink ?? throw new ArgumentNullException("sink"); Config = config ?? new ScoreConfig();
            // The beds are copied, so later changes to the caller's sequence do not affect
            // selection. Duplicate stinger or event ids keep the last one given.
            _beds = new List<BedProfile>(beds); if (_beds.Count == 0) throw new ArgumentException("at least one bed");
            foreach (StingerDef s in stingers) _stingers[s.Id] = s;
            foreach (EventMapping m in events) _events[m.Event] = m;
            for (int i = 0; i < _sources.Length; i++) _sources[i] = new List<IMoodSource>();
            ResetVector();
        }

        /// <summary>Each source pushes an axis up toward its ceiling; safety is derived.</summary>
        public void AddSource(IMoodSource source) {
            if (source.Axis == MoodAxis.Safety) throw new ArgumentException("safety is derived (§3.2); shape it with ISafetyShaping");
            _sources[(int)source.Axis].Add(source);
        }
        public void SetSafetyShaping(ISafetyShaping shaping) { _shaping = shaping; }

        /// <summary>Untouched until engaged. Engage resets the vector to the floors.</summary>
        public void Engage() { if (_engaged) return; _engaged = true; ResetVector();
            _currentBedId = null; _bedPlaySeconds = 0; _inCombat = false; _combatSecondsAtOrAboveEnter = 0; _secondsBelowExit = 0;
            _pendingStinger = null; _pendingBed = null; _sink.Engage(); }
        /// <summary>
        /// Combat state and pending work are left as they are here. Engage clears them on the way
        /// back.
        /// </summary>
        public void Disengage() { if (!_engaged) return; _engaged = false; string old = _currentBedId; _currentBedId = null; _sink.Disengage();
            if (old != null) BedChanged?.Invoke(old, null); }

        void ResetVector() {
            _v = default;
            for (int i = 0; i < MoodVector.Count; i++) _v[(MoodAxis)i] = Config.Floor[i];
            _target = _v;
        }

        /// <summary>A viewpoint resolver (or the sheet) asks for a beat by the name it declared.</summary>
        public void OnEvent(string eventName) {
            if (!_engaged || eventName == null) return;
            if (!_events.TryGetValue(eventName, out EventMapping e)) return; // unknown events are ignored, not thrown
            foreach (KeyValuePair<MoodAxis, double> imp in e.Impulses) ApplyImpulse(imp.Key, imp.Value);
            if (e.StingerId != null) RequestStinger(e.StingerId);
        }
        /// <summary>Adds an impulse to an axis; smoothing then carries it back toward the axis target.</summary>
        public void ApplyImpulse(MoodAxis axis, double amount) {
            if (axis == MoodAxis.Safety) return;            // derived, never impulsed
            // Impulses are unbounded and go onto the live value. Smoothing then decays them toward
            // the target at that axis's tau.
            _v[axis] = _v[axis] + amount;
        }
        /// <summary>Queued; the latest request still off cooldown is emitted at the next tick.</summary>
        public void RequestStinger(string stingerId) {
            if (!_stingers.TryGetValue(stingerId, out StingerDef s)) return;
            // A stinger is checked for cooldown both when it is requested and again when it is
            // emitted. Only one stinger is pending at a time, so a later request in the same tick
            // replaces an earlier one.
            if (_lastFired.TryGetValue(stingerId, out double last) && GameSeconds - last < s.CooldownSeconds) return;
            _pendingStinger = stingerId;
        }

        /// <summary>Advance by exponential smoothing (frame-rate independent) and re-select the bed.</summary>
        public void Tick(double gameDelta) {
            if (gameDelta < 0) throw new ArgumentOutOfRangeException(nameof(gameDelta));
            if (!_engaged) return;     // the one inert path
            GameSeconds += gameDelta;
            // Smoothing and dwell advance only when time moves. Step with dt = 0 would leave the
            // vector unchanged anyway, but the guard also keeps the bed play time from growing.
            if (gameDelta > 0) { Integrate(gameDelta); _bedPlaySeconds += gameDelta; }
            // Order matters: selection may queue a bed and a breach or all-clear stinger,
            // EmitStinger installs the duck, and only then FlushBed starts the new bed, so the bed
            // fades in under the duck.
            SelectBed(gameDelta);
            EmitStinger();
            FlushBed();
        }

        void Integrate(double dt) {
            // Non-derived axes: V_axis -> max(floor_axis, ceiling_axis). Sources are pure ceilings.
            for (int i = 0; i < MoodVector.Count; i++) {
                MoodAxis a = (MoodAxis)i; if (a == MoodAxis.Safety) continue;
                double ceiling = Config.Floor[i];
                // Source readings are clamped to [0,1] before they can raise the ceiling. The
                // floor is not clamped, and impulses are never clamped, so _v can exceed 1 until
                // smoothing pulls it back.
                foreach (IMoodSource src in _sources[i]) if (src.TryRead(out double c)) ceiling = Math.Max(ceiling, MoodVector.Clamp01(c));
                _target[a] = ceiling;                        // ceiling = max(floor, source)
                _v[a] = Step(_v[a], ceiling, dt, Config.Tau[i]);
            }
            // Safety is derived, maintained by smoothing too so standing in violence reads as dread.
            double safety = 1.0 - Math.Max(_v.Violence, _v.Dread) - Config.LossWeight * _v.Loss;
            if (_shaping != null) safety *= MoodVector.Clamp01(_shaping.Factor());
            safety = MoodVector.Clamp01(safety);
            _target[MoodAxis.Safety] = safety;
            // Safety smooths with Tau[0], the Safety slot, so a sudden rise in violence shows up
            // in safety only gradually.
            _v[MoodAxis.Safety] = Step(_v.Safety, safety, dt, Config.Tau[0]);
        }
        /// <summary>
        /// Exponential approach: each call covers the fraction 1 - e^(-dt/tau) of the remaining
        /// gap. Example: tau = 10, dt = 1 gives about 9.5%. Ten one-second steps land on the same
        /// value as one ten-second step, which makes it frame-rate independent. A tau of zero or
        /// below snaps straight to the target.
        /// </summary>
        static double Step(double v, double target, double dt, double tau) {
            if (tau <= 0) return target;
            return v + (target - v) * (1.0 - Math.Exp(-dt / tau));
        }

        void SelectBed(double dt) {
            double v = _v.Violence;
            // Combat preempts: unconditional entry, exit on an edge with a hold and minimum-duration rule.
            if (!_inCombat && v >= Config.CombatEnter) {
                _inCombat = true; _combatSecondsAtOrAboveEnter = 0; _secondsBelowExit = 0;
                Switch(FindBed(Config.CombatBedId), Config.CombatFadeInSeconds);
                RequestStinger(Config.BreachStingerId);
                return; // holds are dwell-exempt
            }
            if (_inCombat) {
                // Only time spent below CombatExit counts toward leaving. Any tick back at or
                // above the exit level resets the hold counter, so the exit needs
                // CombatExitHoldSeconds of continuous calm. With the defaults that is 8 s below
                // 0.3.
                if (v >= Config.CombatEnter) { _combatSecondsAtOrAboveEnter += dt; _secondsBelowExit = 0; }
                else if (v < Config.CombatExit) _secondsBelowExit += dt;
                else _secondsBelowExit = 0;
                if (_secondsBelowExit < Config.CombatExitHoldSeconds) return;  // the combat bed holds across the hold window
                _inCombat = false;
                // The all-clear plays only if violence stayed at or above CombatEnter for at least
                // AllClearMinCombatSeconds in total. Brief skirmishes end silently.
                if (_combatSecondsAtOrAboveEnter >= Config.AllClearMinCombatSeconds) RequestStinger(Config.AllClearStingerId);
                // Setting the play time to the dwell minimum satisfies the dwell check. The
                // current bed is still the combat bed, though, so the switch below goes through
                // the immediate branch.
                _bedPlaySeconds = Config.DwellMinSeconds; // combat was a hold; the next choice dissolves at once
            }

            // Pick the bed nearest the live vector (the combat bed is only ever entered by the edge above).
            BedProfile best = null; double bestDist = double.PositiveInfinity;
            BedProfile current = _currentBedId == null ? null : FindBed(_currentBedId);
            double currentDist = double.PositiveInfinity;
            for (int i = 0; i < _beds.Count; i++) {
                BedProfile bed = _beds[i];
                double d = MoodVector.Distance(_v, bed.Profile);
                // The distance cache is sized at Count*8+8. Beds beyond that are recomputed below
                // and are left out of Explain().
                if (i < _lastDistance.Length) _lastDistance[i] = d;
                // Distance to the current bed is captured even when it is the combat bed, before
                // that bed is skipped as a candidate.
                if (bed == current) currentDist = d;
                if (bed.Id == Config.CombatBedId) continue;
                if (d < bestDist) { bestDist = d; best = bed; }
            }
            // Reached only when every bed is the combat bed. The combat bed then keeps playing.
            if (best == null) return;
            // Among beds within the margin of the winner's distance, the higher-safety bed is preferred.
            BedProfile chosen = best;
            for (int i = 0; i < _beds.Count; i++) {
                BedProfile bed = _beds[i];
                if (bed.Id == Config.CombatBedId || bed == best) continue;
                double d = i < _lastDistance.Length ? _lastDistance[i] : MoodVector.Distance(_v, bed.Profile);
                // Among beds within Margin of the nearest bed, the one with the highest Safety in
                // its profile wins, even if another bed is nearer. Example: nearest 0.40 and
                // another 0.52 with Margin 0.15; the other wins if its Safety is higher.
                if (d <= bestDist + Config.Margin && bed.Profile.Safety > chosen.Profile.Safety) chosen = bed;
            }

            double chosenDist = MoodVector.Distance(_v, chosen.Profile);
            // The first bed, or the bed after combat, fades in at once; hysteresis + dwell otherwise.
            if (current == null || current.Id == Config.CombatBedId) { Switch(chosen, Config.FadeInSeconds); return; }
            if (chosen == current) return;
            // Hysteresis: the chosen bed must beat the current one by more than Margin, and the
            // current bed must have played for at least DwellMinSeconds.
            if (chosenDist + Config.Margin < currentDist && _bedPlaySeconds >= Config.DwellMinSeconds)
                Switch(chosen, Config.FadeInSeconds);
        }

        void Switch(BedProfile bed, float fadeIn) {
            if (bed == null) return;
            if (bed.Id == _currentBedId) return; // no stop-and-start
            // Only the latest request survives a tick. A second Switch in the same tick overwrites
            // the bed and the fade.
            _pendingBed = bed; _pendingFade = fadeIn;    // applied after emitting stingers so the duck has already been installed
        }
        void FlushBed() {
            if (_pendingBed == null) return;
            BedProfile b = _pendingBed; _pendingBed = null;
            string old = _currentBedId;
            _currentBedId = b.Id; _bedPlaySeconds = 0;
            _sink.PlayBed(b.Id, b.Gain, _pendingFade);
            BedChanged?.Invoke(old, b.Id);
        }
        BedProfile FindBed(string id) { for (int i = 0; i < _beds.Count; i++) if (_beds[i].Id == id) return _beds[i]; return null; }

        void EmitStinger() {
            if (_pendingStinger == null) return;
            string id = _pendingStinger; _pendingStinger = null;
            // The indexer is safe here because RequestStinger queues only ids found in _stingers.
            StingerDef s = _stingers[id];
            if (_lastFired.TryGetValue(id, out double last) && GameSeconds - last < s.CooldownSeconds) return;
            // Gap-exempt stingers skip the global spacing check, but they still refresh
            // _lastAnyFired, so they also delay the non-exempt stingers that come after them.
            if (!s.ExemptFromGap && GameSeconds - _lastAnyFired < Config.StingerGapSeconds) return; // the global gap
            _lastFired[id] = GameSeconds; _lastAnyFired = GameSeconds;
            _sink.FireStinger(id, s.DuckDb, s.DuckSeconds);
        }

        /// <summary>
        /// Cooldowns and the global gap across load. Cooldown timestamps persist in game time so a stinger that fired five
        /// seconds before a save does not replay five seconds after it. Callers stash this with the save.
        /// </summary>
        public Dictionary<string, double> ExportCooldowns() {
            // The copy keeps callers from mutating the live cooldown table. "$clock" is a reserved
            // key, so no stinger may use that id.
            Dictionary<string, double> d = new Dictionary<string, double>(_lastFired, StringComparer.Ordinal);
            d["$clock"] = GameSeconds;          // game time, not session time, compares: an idle screen does not count
            return d;
        }
        public void ImportCooldowns(Dictionary<string, double> blob) {
            if (blob == null) return;
            _lastFired.Clear();
            _lastAnyFired = double.NegativeInfinity;
            // Without "$clock" the current GameSeconds is kept, and the imported timestamps are
            // compared against it as they stand.
            if (blob.TryGetValue("$clock", out double clock)) GameSeconds = clock;
            // Cooldowns are compared against GameSeconds, so they are only meaningful against the loaded clock.
            foreach (KeyValuePair<string, double> kv in blob) {
                if (kv.Key == "$clock") continue;
                _lastFired[kv.Key] = kv.Value;
                // Restores the global gap from the most recent firing of any stinger, so a
                // non-exempt stinger cannot play right after a load if another one fired just
                // before the save.
                if (kv.Value > _lastAnyFired) _lastAnyFired = kv.Value;
            }
        }

        public string Explain() {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("t=").Append(GameSeconds.ToString("0.0")).Append("s ").Append(_engaged ? "engaged" : "disengaged");
            sb.Append(" bed=").Append(_currentBedId ?? "-").Append(" dwell=").Append(_bedPlaySeconds.ToString("0.0"));
            if (_inCombat) sb.Append(" COMBAT(above=").Append(_combatSecondsAtOrAboveEnter.ToString("0.0"))
              .Append(" below=").Append(_secondsBelowExit.ToString("0.0")).Append(')');
            sb.Append('\n').Append("  v      ").Append(_v).Append('\n').Append("  target ").Append(_target).Append('\n');
            for (int i = 0; i < _beds.Count && i < _lastDistance.Length; i++)
                sb.Append("  ").Append(_beds[i].Id.PadRight(14)).Append(_lastDistance[i].ToString("0.000"))
                  .Append(_beds[i].Id == _currentBedId ? "  <-" : "").Append('\n');
            return sb.ToString();
        }
    }
}
