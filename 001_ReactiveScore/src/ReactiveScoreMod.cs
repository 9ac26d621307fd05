using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Audio;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using RenriMex.ModLoader;
using Godot;
using HarmonyLib;

namespace ReactiveScore;

/// <summary>
/// Native reactive score: the game has a music player and no score.
///
/// Sound path is THE GAME'S PLAYER (src/NativeSink.cs): MusicPlayer's streams,
/// volume through the sink, disengaged backend put back as found. The Director
/// and its sources are fed by this host and Tick()ed from the frame loop.
/// </summary>
public sealed class ReactiveScoreMod : IRenriMexModContext
{
    /// <summary>In-game seconds per real second: scales the world clock's delta
    /// before it is handed to the Director.</summary>
    const double GameSecondsPerRealSecond = 100.0;
    /// <summary>Director cadence in main-loop frames (~10 Hz at 60 fps). Music
    /// changes are felt at musician pace — seconds — so the Director never needs
    /// to run every frame; the sink and the song decay tick every frame.</summary>
    const int DirectorEveryFrames = 10;

    //enum, not a bool: the smoke drives the same switch the saved setting does
    enum MusicMode { Reactive, Playlist, Native }

    /// <summary>
    /// The running instance; set first in Init, before anything that could throw.
    /// </summary>
    static ReactiveScoreMod? _instance;

    ScoreConfig? _cfg;
    NativeSink? _sink;
    ScoreDirector? _director;
    ViolenceSource? _violence;
    EventCountdownSource? _countdown;
    LocusSource? _locus;
    SongDecay? _decay;
    /// <summary>
    /// When set, replaces the live doom clock for the song decay.
    /// </summary>
    double? _doomClockForce;                    //smoke/dev only
    readonly Dictionary<MoodAxis, DevKnob> _knobs = new();
    int _frame;
    ulong _lastFrameUs;
    double _sinceDirectorTick;
    /// <summary>
    /// NaN means no previous world-clock reading: the next Director step is zero.
    /// </summary>
    double _lastClock = double.NaN;
    bool _worldWasActive;
    Smoke? _smoke;

    Jukebox? _jukebox;
    ModSetting? _mode, _shuffle, _volume, _songsOn;
    /// <summary>
    /// While set, overrides the saved Music mode setting.
    /// </summary>
    MusicMode? _modeOverride;
    PlaylistSmoke? _playlistSmoke;
    ModContext? _ctx;
    /// <summary>
    /// Save data loaded before the Director exists, held until EnsureBuilt applies it.
    /// </summary>
    string? _pendingCooldowns;

    public string BuiltFrom { get; private set; }


    /// <summary>The mode in force: the setting, or the smoke's override while it runs.</summary>
    MusicMode Mode => _modeOverride ?? (_mode is null ? MusicMode.Reactive : (MusicMode)_mode.Index);

    public void Init(ModContext ctx)
    {
        //Init is cheap and infallible by contract (no Ascent singletons here:
        //Audio.Instance/SoundManager are null this early). Everything that touches
        //the world builds lazily at World-active (EnsureBuilt). Nothing here may
        //throw: a throwing Init disables the mod silently.
        _instance = this;
        Log.Info($"Init (mod {ctx.ModId})");
        try
        {
            _cfg = new ScoreConfig();
            _sink = new NativeSink(_cfg);
            var harmony = new Harmony("renrimex.reactivescore");
            NativeSink.Patch(harmony);
            DeathSource.Patch(harmony);
            // Deaths reach the Director only once it is built; the bus event is emitted
            // regardless.
            DeathSource.OnColonistDied = name =>
            {
                _director?.OnEvent("ColonistDied");
                ctx.Emit("ColonistDied", name);
            };

            _decay = new SongDecay();
            _decay.Init();

            _ctx = ctx;

            //Settings: values mirrored onto the sink right away so the baked volume is
            //right even before any score is built; the game's Music dB is the master.
            //The music folder is resolved NOW, from the mod's own directory.
            string musicDir = Path.GetFullPath(Path.Combine(Log.SelfDir(), "..", "..", "..", "Music"));
            _jukebox = new Jukebox(_sink, musicDir, true);
            _mode = ctx.AddChoice("mode", "Music mode", new[] { "Reactive score", "My playlist", "Game's own music" }, 0,
                "Reactive score: the mod's adaptive underscore. My playlist: your own .ogg/.mp3/.wav files from "
                + musicDir + ". Game's own music: the mod stays out of it.",
                ApplyMode);
            _shuffle = ctx.AddToggle("shuffle", "Shuffle my playlist", true,
                "Play your playlist in a random order (every track once before any repeats).",
                () => { if (_jukebox != null) _jukebox.Shuffle = _shuffle!.Bool; });
            _volume = ctx.AddSlider("volume", "Score / playlist volume", 0, 100, 80, true,
                "On top of the game's own Music slider.",
                () => _sink!.MasterGain = (float)(_volume!.Number / 100.0));
            _songsOn = ctx.AddToggle("songs", "Songs in the calm music", true,
                "Recordings with vocals come up now and then between the calm music. Turn off for instrumental only.",
                () => _sink!.SongsEnabled = _songsOn!.Bool);

            // The setting callbacks only fire on change, so the loaded values are pushed onto the
            // sink and jukebox once here.
            _sink.MasterGain = (float)(_volume.Number / 100.0);
            _jukebox.Shuffle = _shuffle.Bool;
            // Set before any build: LoadSongs at world-active reads this flag.
            _sink.SongsEnabled = _songsOn.Bool;
            ctx.AddPlayerCommand("Reactive Score", "Rescan my playlist", () =>
                Log.Info($"rescan -> {_jukebox.Rescan()}"));
            ctx.AddPlayerCommand("Reactive Score", "Skip track (my playlist)", () => _jukebox.Skip());
            Log.Info($"settings: mode={Mode} shuffle={_shuffle.Bool} volume={_volume.Int} songs={_songsOn.Bool} music dir={musicDir}");

            //Sources (they never return false; they are always present)
            _violence = new ViolenceSource();
            _countdown = new EventCountdownSource();
            _locus = new LocusSource();

            // One dev knob per mood axis; the keys are fixed here, so the dev commands and smokes
            // that index Machine and Dread always find them.
            foreach (var axis in new[] { MoodAxis.Dread, MoodAxis.Machine, MoodAxis.Ash, MoodAxis.Hope, MoodAxis.Loss })
            {
                _knobs[axis] = new DevKnob(axis);
            }

            //bus events the Director reacts to, each passed on by its own name
            foreach (var name in new[] { "RaidIncoming", "RaidSpawned", "DestinationDiscovered", "ExpeditionStarted",
                         "LocusAscensionThreshold", "LocusBaseDeserted", "LocusChronicleBeat" })
            {
                ctx.Subscribe(name, e =>
                {
                    Log.Info($"bus {name}");
                    _director?.OnEvent(name);
                });
            }

            ctx.RegisterSaveData(version: 1, save: SaveCooldowns, load: loaded =>
            {
                // With no stored data the Director keeps its own starting cooldowns.
                if (!loaded.Existed) return;
                // Save data can arrive before the world is active; the blob is held and applied in
                // EnsureBuilt once the Director exists.
                if (_director != null) LoadCooldowns(loaded.Data);
                else _pendingCooldowns = loaded.Data;       //the score builds at world-active; restore then
            });

            ctx.AddDevCommand("Score: explain", () => Log.Info("\n" + (_director?.Explain() ?? "not built") + _sink!.Describe()));
            ctx.AddDevCommand("Score: violence ON (force)", () => _violence!.Force = 1);
            ctx.AddDevCommand("Score: violence OFF (query)", () => _violence!.Force = null);
            ctx.AddDevCommand("Score: event ColonistDied", () => _director?.OnEvent("ColonistDied"));
            ctx.AddDevCommand("Score: event RaidIncoming", () => _director?.OnEvent("RaidIncoming"));
            ctx.AddDevCommand("Score: machine 0.7 + dread 0.8", () => { _knobs[MoodAxis.Machine].Value = 0.7; _knobs[MoodAxis.Dread].Value = 0.8; });
            ctx.AddDevCommand("Score: knobs clear", () => { foreach (var k in _knobs.Values) k.Value = null; });
            ctx.AddDevCommand("Score: run smoke", () => _smoke = new Smoke());
            ctx.AddDevCommand("Score: spawn RaidersLow (REAL hostiles)", () => SpawnRaiders());
            //Deliberately destructive: really kills a colonist so the production death
            //path (Agent.Kill -> HealthTracker.Kill) and the Death bed can be observed
            //for real. Kills one.
            ctx.AddDevCommand("Score: KILL a colonist (destructive, dev)", () => KillOneColonist());
            ctx.AddDevCommand("Score: song now", () => _sink!.SongNow());
            ctx.AddDevCommand("Score: jump to the end of this take/song", () => _sink!.SeekNearEnd(4));
            ctx.AddDevCommand("Score: doom clock 0.3 (song decay)", () => _doomClockForce = 0.3);
            ctx.AddDevCommand("Score: doom clock 0.9 (song decay)", () => _doomClockForce = 0.9);
            ctx.AddDevCommand("Score: doom clock clear", () => _doomClockForce = null);
            ctx.AddDevCommand("Score: decay explain", () => Log.Info(_decay.Describe()));
            ctx.AddDevCommand("Score: locus explain", () => Log.Info($"locus: bound={_locus.Bound} id={_locus.BoundId ?? "-"} v={_locus.ContractVersion} clock={_locus.AscensionClock:0.00} machine(v)={_director?.Vector.Machine:0.00}"));
            ctx.AddDevCommand("Score: run SONG smoke", () => _songSmoke = new SongSmoke());

            //Director loop: the frame signal is SceneTree.ProcessFrame, synchronous
            //on the main thread.
            ((SceneTree)Engine.GetMainLoop()).ProcessFrame += Frame;
            // Each marker file arms its run at load; the runs only step once a world is active
            // and, except the playlist smoke, only in Reactive mode.
            if (File.Exists(Path.Combine(Log.SelfDir(), "SMOKE"))) { _smoke = new Smoke(); Log.Info("SMOKE file present: scripted smoke armed"); }
            if (File.Exists(Path.Combine(Log.SelfDir(), "SMOKE_DEMO"))) { _songDemo = new SongDemo(); Log.Info("SMOKE_DEMO file present: listening demo armed"); }
            if (File.Exists(Path.Combine(Log.SelfDir(), "SMOKE_SONGS"))) { _songSmoke = new SongSmoke(); Log.Info("SMOKE_SONGS file present: song smoke armed"); }
            if (File.Exists(Path.Combine(Log.SelfDir(), "SMOKE_PLAYLIST"))) { _playlistSmoke = new PlaylistSmoke(); Log.Info("SMOKE_PLAYLIST file present: playlist smoke armed"); }
            Log.Info($"ready: frame loop on SceneTree.ProcessFrame, Director every {DirectorEveryFrames} frames");
        }
        catch (Exception e)
        {
            Log.Error("Init failed", e);
        }
    }

    /// <summary>The Music mode setting (settings callback): one live listener per
    /// mode, the others released (Native releases the seam, Reactive/Playlist
    /// engage it). Only acts while a world is active; otherwise the frame loop
    /// picks the mode up at world-active.</summary>
    void ApplyMode()
    {
        try
        {
            var mode = Mode;
            Log.Info($"mode -> {mode}");
            _jukebox!.Stop();
            //unsettle first so leaving Reactive restores the player's pitch
            if (_director != null && _director.Engaged) _director.Disengage();
            // Outside a world only the stop and release above happen; the frame loop applies the
            // chosen mode at the next world-active.
            if (!_worldWasActive) return;
            switch (mode)
            {
                case MusicMode.Reactive:
                    // Restarting Reactive must not treat the time spent in another mode as one
                    // long Director step.
                    _lastClock = double.NaN;
                    _director!.Engage();
                    break;
                case MusicMode.Playlist:
                    _sink!.Engage();
                    _jukebox.Rescan();
                    _jukebox.Start();
                    break;
                case MusicMode.Native:
                    _sink!.Disengage();
                    break;
            }
        }
        catch (Exception e) { Log.Error("ApplyMode", e); }
    }

    /// <summary>
    /// Build the score once, at World-active. Score content lives in the Assets/
    /// tree next to the mod's own directory; the binder reads it from there.
    /// </summary>
    void EnsureBuilt()
    {
        if (_director != null) return;
        // Score content is read from the Assets directory one level above the mod's own directory.
        var bound = ScoreDecBinder.Bind(Path.Combine(Log.SelfDir(), "..", "Assets"));

        // Ordinal comparison: bed ids are matched exactly, case included.
        var bedIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var b in bound.Beds) bedIds.Add(b.Id);
        _sink!.LoadTracks(bound.Tracks, bedIds, bound.LoopOffsets);
        _sink.SetTakes(bound.Takes);
        _sink.LoadSongs(bound.Radio, bound.SongLabels);              //the calm bed's other half: recordings with vocals, between music, calm only
        _sink.SongStarted += id => _ctx!.Emit("ScoreSongStarted", id);   //the radio's heartbeat on the bus, for other mods
        // The stinger fetched by this id gives the decay its clock sound; it is read once, at
        // build.
        _decay!.SetClockStinger(_sink.GetStream("Stinger_Clock"));   //the dread the despair clock wears

        _director = new ScoreDirector(_sink, _cfg!, bound.Beds, bound.Stingers, bound.Events);
        _director.AddSource(_violence!);
        _director.AddSource(_countdown!);
        _director.AddSource(_locus!);
        WeatherSource.Trace = Log.Info;
        _director.AddSource(new WeatherSource(MoodAxis.Dread));
        if (WeatherSource.FeedsAsh(bound.Beds)) _director.AddSource(new WeatherSource(MoodAxis.Ash));
        foreach (var k in _knobs.Values) _director.AddSource(k);
        _director.BedChanged += (from, to) =>
        {
            Log.Info($"BedChanged {from ?? "-"} -> {to ?? "-"}");
            _ctx!.Emit("ScoreBedChanged", to);
        };
        // Cooldowns restored from a save before the build are applied once, right after the
        // Director exists, then dropped.
        if (_pendingCooldowns != null) { LoadCooldowns(_pendingCooldowns); _pendingCooldowns = null; }
        BuiltFrom = bound.Source;
        Log.Info($"score: built from {bound.Source} - {bound.Beds.Count} beds, {bound.Stingers.Count} stingers, {bound.Events.Count} events, {bound.Radio.Count} songs");
    }

    void Frame()
    {
        try
        {
            ulong now = Godot.Time.GetTicksUsec();              //real seconds between frames, capped at a quarter second
            // The first frame after launch has no previous timestamp, so it counts as zero; later
            // gaps are capped at 0.25 s so a hitch or a paused window never hands the sink a long
            // step. For example, a 2 s stall still ticks as 0.25.
            double dt = _lastFrameUs == 0 ? 0.0 : Math.Min(0.25, (now - _lastFrameUs) / 1e6);
            _lastFrameUs = now;
            _sink!.Tick(dt);
            _sinceDirectorTick += dt;

            if (_worldWasActive && _director != null)
            {
                // The song decay runs every frame but only inside a world with a built score, so
                // it has nothing to act on at the menu.
                _decay!.Tick(dt, DoomClock(), _sink.SongPlaying);   //the song wears the doom clock: a listener, not a bed
            }

            // Everything below runs on one frame in ten, so world-active and world-gone are
            // noticed up to ten frames late; the sink and the decay above still see every frame's
            // delta.
            if (++_frame % DirectorEveryFrames != 0) return;      //the music's cadence: seconds, not frames
            var world = World.Active;
            bool inWorld = world != null && world.Time != null;

            if (inWorld && !_worldWasActive)
            {
                // Built before engaging, so the Director the switch below uses always exists;
                // EnsureBuilt returns at once on later worlds.
                EnsureBuilt();
                // Without this reset the first Director delta would span the whole time since the
                // last world, or since launch.
                _lastClock = double.NaN;                        //the first band is one frame, not the game-launch span
                _worldWasActive = true;
                switch (Mode)
                {
                    case MusicMode.Reactive:
                        _director!.Engage();
                        Log.Info("world active -> Engage");
                        break;
                    case MusicMode.Playlist:
                        _sink!.Engage();
                        _jukebox!.Rescan();
                        _jukebox.Start();
                        Log.Info("world active -> playlist");
                        break;
                    case MusicMode.Native:
                        Log.Info("world active -> mode is the game's own music, staying out");
                        break;
                }
            }
            else if (!inWorld && _worldWasActive)
            {
                _jukebox!.Stop();
                //the underscore stops at the menu. Each live listener leaves exactly
                //as it was; in Native the seam was never engaged, so there is
                //nothing to release.
                if (_director != null && _director.Engaged) _director.Disengage();
                else if (NativeSink.Engaged) _sink!.Disengage();
                Log.Info("world gone -> Disengage");
            }
            _worldWasActive = inWorld;

            //the playlist smoke steps on the Director boundary with the real
            //seconds since the last one
            if (inWorld && _playlistSmoke != null) _playlistSmoke.Step(this, _sinceDirectorTick);
            // The accumulated delta is reset on every Director boundary, inside or outside a
            // world, so the playlist smoke always receives only the real seconds since the
            // previous boundary.
            _sinceDirectorTick = 0;

            // Playlist and Native modes stop here, so the Director, the score smokes and the song
            // demo only advance while Reactive is in force.
            if (!inWorld || _director == null || Mode != MusicMode.Reactive) return;

            double clock = world!.Time!.CurrentTime.TotalSeconds;
            //the world clock's delta, scaled down to real seconds
            double inGame = 0;
            // Only a forward-moving clock yields time: a paused game, a reload to an earlier save
            // or the first band after world-active (NaN) all give zero, never a negative step. For
            // example, 500 in-game seconds between Director ticks become 5 real seconds.
            if (!double.IsNaN(_lastClock) && clock > _lastClock)
                inGame = (clock - _lastClock) / GameSecondsPerRealSecond;
            _lastClock = clock;

            _director.Tick(inGame);

            _smoke?.Step(this, inGame);
            _songSmoke?.Step(this, inGame);
            _songDemo?.Step(this, inGame);
        }
        catch (Exception e)
        {
            Log.Error("frame", e);
        }
    }

    /// <summary>Forced doom clock for smoke/dev music; else live; else the
    /// provider's not-bound 0.</summary>
    double DoomClock()
    {
        // A forced value from a dev command or a run wins over the live clock; with the locus
        // unbound the clock reads 0, which leaves the decay off.
        if (_doomClockForce != null) return _doomClockForce.Value;
        return _locus != null && _locus.Bound ? _locus.AscensionClock : 0.0;
    }

    string SaveCooldowns()
    {
        var sb = new System.Text.StringBuilder();
        // Before the score is built the blob restored from the save is written back unchanged, so
        // saving at that point does not lose the cooldowns.
        if (_director == null) return _pendingCooldowns ?? "";     //loaded but not yet built: keep the restore blob
        foreach (var kv in _director.ExportCooldowns())
            sb.Append(kv.Key).Append('=')
              .Append(kv.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture))   //round-trip double accuracy
              .Append(';');
        return sb.ToString();
    }

    void LoadCooldowns(string blob)
    {
        var dict = new Dictionary<string, double>();
        // Format is key=value;key=value; with a trailing separator. Empty parts, parts with no key
        // before '=' and values that fail to parse are skipped; a repeated key keeps its last
        // value.
        foreach (var part in (blob ?? "").Split(';'))
        {
            int eq = part.IndexOf('=');
            // Both sides use the invariant culture, so a save reads back the same under any locale.
            if (eq > 0 && double.TryParse(part.Substring(eq + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v))
                dict[part.Substring(0, eq)] = v;
        }
        _director!.ImportCooldowns(dict);
    }

    /// <summary>
    /// The smoke's positive path: spawns a RaidersLow group through the game's own
    /// spawner (SpawnGroup + SpawnAgents), placed in a ring next to the player's
    /// first colonist, or at the map centre if there is none. Returns how many
    /// agents were made.
    /// </summary>
    static int SpawnRaiders()
    {
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null) { Log.Warn("spawn: no map"); return 0; }
            var group = Dec.Database<AgentGroupDec>.Get("RaidersLow");
            if (group == null) { Log.Warn("spawn: no RaidersLow dec"); return 0; }

            var spawned = map.AgentGroupManager.SpawnGroup(group, map);

            //beside a colonist if one exists, map centre otherwise
            Agent? colonist = null;
            foreach (var a in map.GetSpawnedEntities<Agent>())
                if (a != null && !a.IsDeadOrDowned && a.Faction == FactionDecOf.Player) { colonist = a; break; }
            Godot.Vector3I c = colonist != null
                ? Ascent.Engine.VectorExtensions.ToMapSpace(colonist.PositionWorld)
                : map.Data.BoundsAabbI.Center;
            var positions = new List<(Godot.Vector3I, Ascent.Engine.Direction)>();
            // A 7x7 square around the centre, keeping cells whose Manhattan distance is 3 or more:
            // a ring that leaves the centre and its nearest cells free. Of the 49 cells, the 25
            // with distance 0 to 2 are dropped, leaving 24 spawn places.
            for (int dx = -3; dx <= 3; dx++)
                for (int dz = -3; dz <= 3; dz++)
                {
                    if (Math.Abs(dx) + Math.Abs(dz) < 3) continue;
                    // Each place takes the terrain height at its own column, so agents stand on
                    // the ground rather than at the centre's height.
                    positions.Add((new Godot.Vector3I(c.X + dx, map.GetTerrainHeightAtPosition(c.X + dx, c.Z + dz), c.Z + dz), Ascent.Engine.Direction.South));
                }
            int made = 0;
            // Only the count is kept; it is the number of agents the spawner yielded, which may be
            // fewer than the places offered.
            foreach (var _ in spawned.SpawnAgents(group, map, positions, "map")) made++;

            Log.Info($"spawn: RaidersLow -> {made} agents beside {(colonist != null ? "a colonist" : "map centre")} at {c}");
            return made;
        }
        catch (Exception e) { Log.Error("spawn", e); return 0; }
    }

    /// <summary>What the map actually contains right now: player-hostile agents and
    /// anyone in TaskCombatIdle, any faction.
    /// </summary>
    static string HostileCensus()
    {
        try
        {
            var world = World.Active;
            var map = world?.ActiveMap;
            if (map == null) return "no map";
            var sb = new System.Text.StringBuilder();
            int hostiles = 0;
            foreach (var a in map.GetSpawnedEntities<Agent>())
            {
                if (a == null || a.IsDeadOrDowned || a.Faction == null) continue;
                if (world!.FactionManager.IsRelationshipHostile(a.Faction, FactionDecOf.Player))
                {
                    hostiles++;
                    // Only the first six hostiles are listed by faction and task; the count covers
                    // all of them.
                    if (hostiles <= 6) sb.Append(a.Faction.DecName).Append(':').Append(a.ActiveTask?.GetType().Name ?? "-").Append(' ');
                }
            }
            int idle = 0;
            // A second pass, counting combat-idle agents of every faction, hostile or not, so the
            // two numbers can differ.
            foreach (var a in map.GetSpawnedEntities<Agent>())
                if (a != null && a.ActiveTask is TaskCombatIdle) idle++;
            return $"{hostiles} player-hostile agents [{sb.ToString().TrimEnd()}], {idle} agents of any faction in TaskCombatIdle";
        }
        catch (Exception e) { return $"census threw {e.GetType().Name}"; }
    }

    /// <summary>Really kill one player colonist, through the game's own health
    /// system (HealthTracker.Kill), for dev use only:
    /// destructive, immediate, no confirmation. Returns who, or null if nobody did.</summary>
    static string? KillOneColonist()
    {
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return null;
            foreach (var h in map.GetSpawnedEntities<Human>())
                if (h != null && !h.IsDeadOrDowned && h.Faction == FactionDecOf.Player && h.Health != null)
                {
                    string who = h.ShortNameOrLabel;
                    h.Health.Kill();
                    return who;
                }
        }
        catch (Exception e) { Log.Error("kill", e); }
        return null;
    }

    //===================================================================================
    //Smoke test (dev only): proves the highest-risk pieces in this build, then reports.
    //Armed by a dev command or by a SMOKE file next to the mod.
    //===================================================================================
    sealed class Smoke
    {
        readonly List<string> _seen = new();
        double _t;
        double _last;
        int _step;
        /// <summary>
        /// Step 4 checks at 12 s and changes step at 22 s; this flag keeps the 12 s check from
        /// repeating on every tick in between.
        /// </summary>
        int _releaseChecked;                       //the release check in step 4 runs once

        public void Step(ReactiveScoreMod m, double dt)
        {
            _t += dt;
            var dir = m._director!;
            string bed = dir.CurrentBedId;

            switch (_step)
            {
                case 0: //let the calm bed come in, then prove the wiring
                    if (_t > 8)
                    {
                        Check(m.BuiltFrom == "decs", $"Director built from the §7 decs ({m.BuiltFrom})");
                        Check(bed == "Bed_Calm", $"peace = Calm ({bed})");
                        Log.Info("SMOKE: forcing violence");
                        m._violence!.Force = 1;
                        // Timers in these runs count scaled game seconds from the Director tick,
                        // so they stall while the game is paused.
                        _step = 1; _t = 0; break;
                    }
                    break;
                case 1: //driving violence engages combat
                    if (_t > 3)
                    {
                        Check(dir.InCombat && bed == "Bed_Combat", $"forced violence -> Combat within 3 s ({bed})");
                        // _t is not reset here, so step 2's 15 s wait counts from the start of
                        // step 1, which is 12 s after the 3 s check.
                        _step = 2; break;
                    }
                    break;
                case 2: //release FORCED violence (this proves the manual poke path ends)
                    if (_t > 15)
                    {
                        Log.Info("SMOKE: releasing violence");
                        m._violence!.Force = 0;
                        _step = 3; _t = 0; break;
                    }
                    break;
                case 3: //combat holds for a while after the release
                    if (_t > 5)
                    {
                        Check(dir.InCombat && bed == "Bed_Combat", $"Combat still holds 5 s after release ({bed})");
                        // Again no reset: the 12 s and 22 s marks of step 4 count from the
                        // release, not from this check.
                        _step = 4; break;
                    }
                    break;
                case 4: //All Clear, then the knobs
                    if (_t > 12 && _releaseChecked == 0)
                    {
                        Check(!dir.InCombat && bed == "Bed_Calm", $"All Clear -> Calm by 12 s ({bed})");
                        m._violence!.Force = null;             //afterwards independent (real query)
                        _releaseChecked = 1;
                    }
                    if (_t > 22)
                    {
                        Log.Info("SMOKE: knobs machine .7 dread .8");
                        m._knobs[MoodAxis.Machine].Value = 0.7;
                        m._knobs[MoodAxis.Dread].Value = 0.8;
                        _step = 5; _t = 0; break;
                    }
                    break;
                case 5: //the Hum, then a real death
                    if (_t > 50)
                    {
                        Check(bed == "Bed_Hum", $"The Hum ({bed})");
                        foreach (var k in m._knobs.Values) k.Value = null;
                        //the real production death path, through HealthTracker.Kill;
                        //DeathSource counts what it saw
                        int before = DeathSource.Count;
                        string? killed = ReactiveScoreMod.KillOneColonist();
                        Log.Info($"SMOKE: knobs cleared; killed {killed ?? "nobody"} through HealthTracker.Kill");
                        // Passes only if exactly one new death was counted between the kill and
                        // this check.
                        Check(killed != null && DeathSource.Count == before + 1, $"the Agent.Kill postfix saw the death ({killed})");
                        _step = 6; _t = 0; break;
                    }
                    break;
                case 6: //Grief after the dwell, then real hostiles
                    if (_t > 50)
                    {
                        Check(bed == "Bed_Grief", $"Grief after the dwell ({bed}, loss {dir.Vector.Loss:0.00}, safety {dir.Vector.Safety:0.00})");
                        Log.Info("SMOKE: spawning REAL hostiles (RaidersLow), Force off");
                        m._violence!.Force = null;
                        int made = ReactiveScoreMod.SpawnRaiders();
                        //the spawner's output is the assertion here; whether they fight is step 7's
                        Check(made > 0, $"spawner produced agents ({made})");
                        _step = 7; _t = 0; _last = 0; break;
                    }
                    break;
                case 7: //the positive path: spawn, wait for the AI to engage, read the census
                    // Logs a census every 10 s of game time while waiting for combat.
                    if (_t - _last >= 10)
                    {
                        _last = _t;
                        Log.Info($"SMOKE: t+{_t:0}s census: {ReactiveScoreMod.HostileCensus()} | query combatants={m._violence!.LastCombatants} v={dir.Vector.Violence:0.00} bed={bed}");
                    }
                    if (dir.InCombat)
                    {
                        Check(bed == "Bed_Combat" && m._violence!.LastCombatants > 0, $"REAL hostiles -> the hostile-count query fired ({m._violence!.LastCombatants} combatants) -> Combat, no override");
                        Log.Info("SMOKE DONE\n" + dir.Explain() + m._sink!.Describe());
                        _step = 8; break;
                    }
                    //parks after 120 s without combat
                    if (_t > 120)
                    {
                        Log.Info("SMOKE-PARKED spawned hostiles never entered TaskCombatIdle in 120 s: on this build the group-orders system has no caller and a spawned raider has no AI (ActiveTask null even beside a colonist), so the hostile-count query's positive path is not provable here; its quiet path ran throughout (real query, real hostile present, 0 combatants, no exceptions). Needs a build where hostiles fight, or an expedition map.");
                        Log.Info("SMOKE DONE\n" + dir.Explain() + m._sink!.Describe());
                        _step = 8;
                    }
                    break;
            }
        }

        void Check(bool ok, string what) => Log.Info((ok ? "SMOKE-OK   " : "SMOKE-FAIL ") + what);
    }

    //===================================================================================
    //Song runs (SMOKE_SONGS / SMOKE_DEMO files and dev commands): a take ends, a song
    //takes the air, the doom clock decays it, combat cuts it, release brings back a take.
    //===================================================================================
    SongSmoke? _songSmoke;
    SongDemo? _songDemo;

    /// <summary>Guided listening demo (SMOKE_DEMO): orient, then musical situations
    /// with an explanation before each, so a player can LISTEN and compare instead
    /// of watching a debug window. Dev only.</summary>
    sealed class SongDemo
    {
        double _t;
        int _step;

        public void Step(ReactiveScoreMod m, double dt)
        {
            _t += dt;
            var sink = m._sink!;
            switch (_step)
            {
                case 0:
                    // Seeks 14 s before the end of the current take so its ending is heard without
                    // waiting.
                    if (_t > 12) { Log.Info($"DEMO 1 calm take runs out: {sink.Describe()}"); sink.SeekNearEnd(14); _step = 1; _t = 0; }
                    break;
                case 1:
                    // Starts a song only if none took over by itself after the take ended.
                    if (_t > 18) { Log.Info($"DEMO 2 after the take ended: {sink.Describe()}"); if (!sink.SongPlaying) sink.SongNow(); _step = 2; _t = 0; }
                    break;
                case 2:
                    if (_t > 20) { Log.Info($"DEMO 3 song clean, doom clock -> 0.4: {sink.Describe()}"); m._doomClockForce = 0.4; _step = 3; _t = 0; }
                    break;
                case 3:
                    if (_t > 15) { Log.Info($"DEMO 4 doom clock -> 0.9: {m._decay?.Describe()}"); m._doomClockForce = 0.9; _step = 4; _t = 0; }
                    break;
                case 4:
                    if (_t > 15) { Log.Info($"DEMO 5 clock cleared, then combat: {m._decay?.Describe()}"); m._doomClockForce = null; m._violence!.Force = 1; _step = 5; _t = 0; }
                    break;
                case 5:
                    if (_t > 15) { Log.Info($"DEMO 6 release: {sink.Describe()}"); m._violence!.Force = 0; _step = 6; _t = 0; }
                    break;
                case 6:
                    if (_t > 20) { Log.Info($"DEMO 7 done: {sink.Describe()}"); m._violence!.Force = null; Log.Info("DEMO DONE"); _step = 7; }
                    break;
            }
        }
    }

    /// <summary>SMOKE_SONGS, in Smoke's format: a song starts, decays under the
    /// doom clock, recovers, is cut by combat and gives way to a take on release.</summary>
    sealed class SongSmoke
    {
        double _t;
        int _step;

        void Check(bool ok, string what) => Log.Info((ok ? "SSMOKE-OK   " : "SSMOKE-FAIL ") + what);

        public void Step(ReactiveScoreMod m, double dt)
        {
            _t += dt;
            var dir = m._director!;
            var sink = m._sink!;

            switch (_step)
            {
                case 0: //peace first, then a song
                    if (_t > 8)
                    {
                        Check(dir.CurrentBedId == "Bed_Calm", $"peace = Calm ({dir.CurrentBedId})");
                        Check(sink.SongCount > 0, $"{sink.SongCount} songs loaded");
                        // Exact comparison is sound here: with no force and no bound locus the
                        // clock is the literal 0.0.
                        Check(m.DoomClock() == 0.0, $"no Factions: the doom clock reads 0 (bound={m._locus!.Bound}, the loader declares the capability; nobody provides it)");
                        Log.Info(sink.Describe());
                        sink.SongNow();
                        _step = 1; _t = 0; break;
                    }
                    break;
                case 1: //the song is up, on the radio bus, and the decay is off
                    if (_t > 5)
                    {
                        Check(sink.SongPlaying, $"a song is playing: {sink.CurrentSong ?? "-"}");
                        Check(sink.Describe().Contains("bus=Radio"), "the song plays on bus Radio");
                        Check(m._decay!.Describe().Contains("fx=off"), $"decay off with no Factions ({m._decay.Describe()})");
                        m._doomClockForce = 0.9;
                        _step = 2; _t = 0; break;
                    }
                    break;
                case 2: //the song decays: the low-pass moves
                    if (_t > 3)
                    {
                        Log.Info(m._decay.Describe());
                        // 20000 is the cutoff the decay reports when the low-pass has not moved.
                        Check(m._decay.Describe().Contains("fx=on") && !m._decay.Describe().Contains("cutoff=20000"),
                            $"doom clock 0.9 -> decay on, low-pass moved");
                        m._doomClockForce = null;
                        _step = 3; _t = 0; break;
                    }
                    break;
                case 3: //clock cleared: decay off, the song plays on
                    if (_t > 3)
                    {
                        Check(m._decay.Describe().Contains("fx=off"), $"clock cleared -> decay off ({m._decay.Describe()})");
                        Check(sink.SongPlaying, "the song plays on");
                        m._violence!.Force = 1;
                        _step = 4; _t = 0; break;
                    }
                    break;
                case 4: //combat cuts the song
                    if (_t > 3)
                    {
                        Check(dir.InCombat && dir.CurrentBedId == "Bed_Combat" && !sink.SongPlaying, $"violence -> Combat, the song is cut ({sink.Describe()})");
                        m._violence!.Force = 0;
                        _step = 5; _t = 0; break;
                    }
                    break;
                case 5: //release -> a take again, not a song
                    if (_t > 15)
                    {
                        Check(!dir.InCombat && dir.CurrentBedId == "Bed_Calm" && !sink.SongPlaying, $"release -> Calm on a take ({sink.Describe()})");
                        m._violence!.Force = null;
                        Log.Info("SSMOKE DONE");
                        _step = 6;
                    }
                    break;
            }
        }
    }

    /// <summary>SMOKE_PLAYLIST: walks the Music mode from Reactive to My playlist,
    /// to the game's own music and back to Reactive, checking each hand-over.</summary>
    sealed class PlaylistSmoke
    {
        double _t;
        int _step;
        int _plays;
        string? _first;
        string? _second;

        void Check(bool ok, string what) => Log.Info((ok ? "PSMOKE-OK   " : "PSMOKE-FAIL ") + what);

        //whether the game's own player is audible, read from its private field
        static bool NativePlaying()
        {
            try
            {
                // Reads the game player's private field by reflection; any failure, missing field
                // or missing instance counts as not playing.
                var player = (AudioStreamPlayer?)AccessTools.Field(typeof(MusicPlayer), "player").GetValue(MusicPlayer.Instance);
                return player != null && player.Playing;
            }
            catch
            {
                return false;
            }
        }

        public void Step(ReactiveScoreMod m, double dt)
        {
            _t += dt;
            switch (_step)
            {
                case 0: //starts in Reactive, then switch to the playlist
                    if (_t > 5)
                    {
                        Check(m._director != null && m._director.Engaged && m._director.CurrentBedId == "Bed_Calm", "starts in Reactive on Calm");
                        Log.Info("PSMOKE: mode -> My playlist");
                        // The override wins over the saved setting in Mode, and ApplyMode is
                        // called directly since no setting callback fires.
                        m._modeOverride = MusicMode.Playlist;
                        m.ApplyMode();
                        _step = 1; _t = 0; break;
                    }
                    break;
                case 1: //the playlist has the seam
                    if (_t > 3)
                    {
                        Check(!m._director!.Engaged, "Director parked");
                        Check(NativeSink.Engaged && !NativePlaying(), "seam still engaged, native silent");
                        Check(m._jukebox!.Running && m._jukebox.Count >= 2, $"jukebox running with {m._jukebox.Count} tracks (ogg + mp3 dropped by cycle.sh)");
                        _first = m._jukebox.Current;
                        _plays = m._jukebox.Plays;
                        Check(_first != null, $"a track is playing: {_first}");
                        _step = 2; _t = 0; break;
                    }
                    break;
                case 2: //a finished track advances by itself
                    // Waits for the jukebox's play count to rise, meaning a track finished and the
                    // next began without a skip.
                    if (m._jukebox!.Plays > _plays)
                    {
                        _second = m._jukebox.Current;
                        Check(true, $"track ended -> advanced by itself to {_second} after {_t:0.0} s (plays {_plays} -> {m._jukebox.Plays})");
                        _step = 3; _t = 0; break;
                    }
                    if (_t > 40)
                    {
                        Check(false, "no advance within 40 s (ActiveFinished never fired)");
                        _step = 3; _t = 0; break;
                    }
                    break;
                case 3: //skip, then hand back to the game's own music
                    if (_t > 2)
                    {
                        string? before = m._jukebox!.Current;
                        m._jukebox.Skip();
                        // With a single track a skip may replay the same one, so that case passes
                        // too.
                        Check(m._jukebox.Current != before || m._jukebox.Count == 1, $"skip changes the track ({before} -> {m._jukebox.Current})");
                        Log.Info("PSMOKE: mode -> Game's own music");
                        m._modeOverride = MusicMode.Native;
                        m.ApplyMode();
                        _step = 4; _t = 0; break;
                    }
                    break;
                case 4: //the game's player is back, then Reactive again
                    if (_t > 3)
                    {
                        Check(!NativeSink.Engaged, "seam released");
                        Check(NativePlaying(), "the game's own player is playing again");
                        Check(!m._jukebox!.Running, "jukebox stopped");
                        Log.Info("PSMOKE: mode -> Reactive score");
                        m._modeOverride = MusicMode.Reactive;
                        m.ApplyMode();
                        _step = 5; _t = 0; break;
                    }
                    break;
                case 5:
                    if (_t > 3)
                    {
                        Check(m._director!.Engaged && m._director.CurrentBedId == "Bed_Calm" && !NativePlaying(), "back in Reactive on Calm, native silent");
                        // Clearing the override hands the mode back to the saved setting without
                        // calling ApplyMode.
                        m._modeOverride = null;
                        Log.Info("PSMOKE DONE");
                        _step = 6;
                    }
                    break;
            }
        }
    }
}
