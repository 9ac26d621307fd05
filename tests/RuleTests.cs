/*
 * Tests the pieces the jobs rest on, one at a time. The director runs against a recording sink,
 * the native sink and jukebox run on Godot players, and each mood source reads hand-built world
 * state. Many tests call Game.Boot first to reset the harness, which also replaces the broker
 * instance the locus test reads. Most director assertions compare the order of calls recorded by
 * Sink, with the opening bed first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;
using Godot;
using RenriMex.ModLoader;
using RenriMex.NativeKit;
using Xunit;

namespace ReactiveScore.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Records bed and stinger ids in call order and drops gains and durations, so tests compare
    /// the exact sequence the director asked for.
    /// </summary>
    sealed class Sink : IMusicSink
    {
        public readonly List<string> Calls = new List<string>();
        public void Engage() { }
        public void Disengage() { }
        public void PlayBed(string bedId, float targetGain, float fadeSeconds) => Calls.Add(bedId);
        public void FireStinger(string stingerId, float duckDb, float duckSeconds) => Calls.Add(stingerId);
        public void Tick(double frameDelta) { }
    }

    /// <summary>
    /// Uses the sheet defaults unless beds or a config are given, then engages and ticks 0.1 s so
    /// the opening bed is chosen; that 0.1 s is why a later 100 s tick reads 100.1.
    /// </summary>
    static ScoreDirector Director(Sink sink, IEnumerable<BedProfile> beds = null, ScoreConfig cfg = null)
    {
        var d = new ScoreDirector(sink, cfg ?? new ScoreConfig(), beds ?? SheetDefaults.Beds(), SheetDefaults.Stingers(), SheetDefaults.Events());
        d.Engage();
        d.Tick(0.1);
        return d;
    }

    /// <summary>
    /// Steps one second at a time, so timing asserts resolve to whole seconds after the opening
    /// 0.1.
    /// </summary>
    static void Ticks(ScoreDirector d, int seconds) { for (int i = 0; i < seconds; i++) d.Tick(1); }

    [Fact]
    public void Director_WithinTheMarginTheSaferBedWins_OutsideItTheNearest()
    {
        // At rest the vector is safety 1, hope 0.3: Near is 0.1 away, Safer 0.2 away but safer.
        var beds = new[] { new BedProfile("Near", MoodVector.Of(MoodAxis.Safety, 0.9, MoodAxis.Hope, 0.3)),
                           new BedProfile("Safer", MoodVector.Of(MoodAxis.Safety, 1.0, MoodAxis.Hope, 0.3, MoodAxis.Dread, 0.2)) };
        // The default margin absorbs Safer's 0.1 extra distance, so Safer wins; a 0.05 margin does
        // not, so Near wins.
        Assert.Equal("Safer", Director(new Sink(), beds).CurrentBedId);
        Assert.Equal("Near", Director(new Sink(), beds, new ScoreConfig { Margin = 0.05 }).CurrentBedId);
    }

    [Fact]
    public void Director_ANearerBedWaitsForTheDwell()
    {
        var knob = new DevKnob(MoodAxis.Dread);
        var d = Director(new Sink(), new[] { new BedProfile("Calm", MoodVector.Of(MoodAxis.Safety, 1.0, MoodAxis.Hope, 0.3)),
                                             new BedProfile("Dark", MoodVector.Of(MoodAxis.Dread, 1.0, MoodAxis.Hope, 0.3)) });
        d.AddSource(knob);
        knob.Value = 1;
        // Dread at 1 makes Dark nearer, yet after 44 s Calm still holds and by 46 s it has
        // switched, so the dwell ends between the two.
        Ticks(d, 44);
        Assert.Equal("Calm", d.CurrentBedId);
        Ticks(d, 2);
        Assert.Equal("Dark", d.CurrentBedId);
    }

    [Fact]
    public void Director_CombatHoldsAfterTheFight_AndAllClearOnlyAfterALongOne()
    {
        var sink = new Sink();
        var d = Director(sink);
        var knob = new DevKnob(MoodAxis.Violence);
        d.AddSource(knob);
        knob.Value = 1;
        Ticks(d, 5);
        // Five seconds of violence give the breach stinger and then the combat bed, after the
        // opening Calm.
        Assert.Equal(new[] { "Bed_Calm", "Stinger_Breach", "Bed_Combat" }, sink.Calls);
        knob.Value = 0;
        // After the fight, combat holds for more than 7 s and has released by 9 s.
        Ticks(d, 7);
        Assert.True(d.InCombat);
        Ticks(d, 2);
        Assert.Equal("Bed_Calm", d.CurrentBedId);
        Assert.DoesNotContain("Stinger_AllClear", sink.Calls);   // a short skirmish ends silently
        knob.Value = 1;
        // A 15 s fight counts as long: AllClear comes just before the return to Bed_Calm, so it is
        // the second-to-last call.
        Ticks(d, 15);
        knob.Value = 0;
        Ticks(d, 9);
        Assert.Equal("Stinger_AllClear", sink.Calls[^2]);
        Assert.Equal("Bed_Calm", sink.Calls[^1]);
    }

    [Fact]
    public void Director_StingersKeepCooldownAndGap_ExemptOnesSkipTheGap_UnknownEventsAreIgnored()
    {
        var sink = new Sink();
        var d = Director(sink);
        // From 0.1 s: Find fires; the repeat at about 5.1 s is on cooldown; PyreLit at about 6.1 s
        // falls in the gap, so the gap is longer than 6 s; RaidIncoming at about 7.1 s fires; the
        // unknown event adds nothing.
        d.OnEvent("CacheFound");
        d.Tick(5);
        d.OnEvent("CacheFound");      // on its cooldown
        d.Tick(1);
        d.OnEvent("PyreLit");         // within the gap
        d.Tick(1);
        d.OnEvent("RaidIncoming");    // exempt from the gap
        d.Tick(1);
        d.OnEvent("NoSuchEvent");
        d.Tick(1);
        Assert.Equal(new[] { "Bed_Calm", "Stinger_Find", "Stinger_HorizonDust" }, sink.Calls);
    }

    [Fact]
    public void Director_CooldownsExportWithTheClock_AndImportWithOrWithoutIt()
    {
        var d = Director(new Sink());
        d.Tick(50);
        d.OnEvent("CacheFound");
        d.Tick(1);
        // At 51.1 s the export holds the cooldowns plus a "$clock" entry equal to the director's
        // game seconds.
        var saved = d.ExportCooldowns();
        Assert.Equal(d.GameSeconds, saved["$clock"]);

        var sink = new Sink();
        var loaded = Director(sink);
        // The import moves the new director's time to 51.1, so Find's cooldown and the gap both
        // still hold and neither stinger fires.
        loaded.ImportCooldowns(saved);
        Assert.Equal(saved["$clock"], loaded.GameSeconds);
        loaded.OnEvent("CacheFound");
        loaded.OnEvent("PyreLit");    // the gap is restored too
        loaded.Tick(1);
        Assert.Equal(new[] { "Bed_Calm" }, sink.Calls);

        var noClock = Director(new Sink());
        noClock.Tick(100);
        // Without "$clock" the import leaves time where it was: 0.1 + 100 = 100.1.
        noClock.ImportCooldowns(new Dictionary<string, double> { ["Stinger_Find"] = 1 });
        Assert.Equal(100.1, noClock.GameSeconds, 6);
    }

    [Fact]
    public void Playlist_PlaysInOrderAndWraps_ShuffleNeverRepeatsAcrossAWrap_LoadKeepsTheCurrentId()
    {
        var p = new Playlist(false, 1);
        p.Load(new[] { "a", "b", "c" });
        Assert.Equal(new[] { "a", "b", "c", "a", "b" }, Enumerable.Range(0, 5).Select(_ => p.Next()));
        // Reloading keeps the current id "b" and resumes after its place in the new list, so next
        // is "d".
        p.Load(new[] { "c", "b", "d" });
        Assert.Equal("b", p.Current);
        Assert.Equal("d", p.Next());

        var s = new Playlist(true, 7);
        s.Load(new[] { "a", "b", "c" });
        var played = Enumerable.Range(0, 30).Select(_ => s.Next()).ToList();
        // Under shuffle each run of three is a permutation of the list, and no item plays twice in
        // a row, even where one permutation ends and the next begins.
        for (int i = 0; i < 30; i += 3) Assert.Equal(3, played.Skip(i).Take(3).Distinct().Count());
        for (int i = 1; i < 30; i++) Assert.NotEqual(played[i - 1], played[i]);
    }

    /// <summary>
    /// Of takes axis and value in pairs, so a trailing axis with no value throws.
    /// </summary>
    [Fact]
    public void MoodVector_OfAnOddCountThrows() =>
        Assert.Throws<ArgumentException>(() => MoodVector.Of(MoodAxis.Hope, 0.5, MoodAxis.Ash));

    [Fact]
    public void ScoreDecBinder_ShippedDecs_Takes_LoopOffsets_SongLabels_AndTheSheetDefaults()
    {
        string assets = Path.Combine(Game.ModDir, "Assets");
        Game.Boot();
        var shipped = ScoreDecBinder.Bind(assets);
        // The shipped decs give 7 beds, 10 stingers, 14 events and one radio track, and every
        // track path exists on disk.
        Assert.Equal(("decs", 7, 10, 14, 1), (shipped.Source, shipped.Beds.Count, shipped.Stingers.Count, shipped.Events.Count, shipped.Radio.Count));
        Assert.All(shipped.Tracks.Concat(shipped.Radio), t => Assert.True(File.Exists(t.Value), t.Value));

        Dec.Database.Clear();
        var parser = new Dec.Parser();
        // A hand-written dec set holds one bed with two tracks and a loop offset, plus two radio
        // tracks, one of them without a Label.
        parser.AddString("<Decs><ScoreBedDec decName='Bed_X'><Tracks><li>x1.ogg</li><li>x2.ogg</li></Tracks><LoopOffsetSeconds>1.5</LoopOffsetSeconds></ScoreBedDec>" +
                         "<RadioTrackDec decName='Song_A'><Track>a.ogg</Track><Label>A Song</Label></RadioTrackDec><RadioTrackDec decName='Song_B'><Track>b.ogg</Track></RadioTrackDec></Decs>");
        parser.Finish();
        var b = ScoreDecBinder.Bind("assets");
        // Each track of a multi-track bed becomes a take named by the bed, "#" and its 1-based
        // position, mapped to its file under the given assets folder.
        Assert.Equal(new[] { "Bed_X#1", "Bed_X#2" }, b.Takes["Bed_X"]);
        Assert.Contains(new KeyValuePair<string, string>("Bed_X#2", Path.Combine("assets", "x2.ogg")), b.Tracks);
        Assert.Equal(1.5, b.LoopOffsets["Bed_X"]);
        // A radio track without a Label falls back to its dec name.
        Assert.Equal(("A Song", "Song_B"), (b.SongLabels["Song_A"], b.SongLabels["Song_B"]));
        Assert.Empty(b.Stingers);

        Dec.Database.Clear();
        // With the dec database empty, the binder uses the sheet defaults, which have the same
        // counts as the shipped decs and a single placeholder song.
        var sheet = ScoreDecBinder.Bind(assets);
        Assert.StartsWith("sheet defaults", sheet.Source);
        Assert.Equal((7, 10, 14), (sheet.Beds.Count, sheet.Stingers.Count, sheet.Events.Count));
        Assert.Contains(new KeyValuePair<string, string>("Stinger_Bell", Path.Combine(assets, "Stinger_Bell.ogg")), sheet.Tracks);
        Assert.Equal("Placeholder_Song", Assert.Single(sheet.Radio).Key);
    }

    /// <summary>
    /// Boots and builds a native sink, then drives its Tick from every process frame, converting
    /// frame microseconds to seconds. It loads three bed tracks, the Bell stinger and the
    /// placeholder song.
    /// </summary>
    static NativeSink Sink4(out ScoreConfig cfg)
    {
        Game.Boot();
        cfg = new ScoreConfig();
        var sink = new NativeSink(cfg);
        Engine.GetMainLoop().ProcessFrame += () => sink.Tick(SceneTree.FrameUsec / 1e6);
        string a = Path.Combine(Game.ModDir, "Assets");
        sink.LoadTracks(new[] { "Bed_Calm", "Bed_Hum", "Bed_Grief", "Stinger_Bell" }.Select(id => new KeyValuePair<string, string>(id, Path.Combine(a, id + ".ogg"))),
            new HashSet<string>(), new Dictionary<string, double>());
        sink.LoadSongs(new[] { new KeyValuePair<string, string>("Song", Path.Combine(a, "Songs", "Placeholder_Song.ogg")) }, new Dictionary<string, string>());
        return sink;
    }

    /// <summary>
    /// Takes the "active=" token from Describe and returns the text after its first slash, which
    /// the tests treat as the id now playing.
    /// </summary>
    static string Active(NativeSink sink) => sink.Describe().Split(' ').First(w => w.StartsWith("active=")).Split('/')[1];

    [Fact]
    public void NativeSink_TakesPlayInTurn_ASongComesAfterATakeButNeverAfterASong()
    {
        var sink = Sink4(out _);
        // SongChance 0 keeps songs out while the three takes are checked.
        sink.SongChance = 0;
        sink.SetTakes(new Dictionary<string, List<string>> { ["Bed_Calm"] = new List<string> { "Bed_Calm", "Bed_Hum", "Bed_Grief" } });
        sink.Engage();
        sink.PlayBed("Bed_Calm", 0.8f, 0);
        var takes = new List<string> { Active(sink) };
        // Each seek to 4 s before the end, plus a tenth of a second of frames, moves to the next
        // take; three distinct ids show that all three played in turn.
        for (int i = 0; i < 2; i++) { sink.SeekNearEnd(4); Game.Wait(0.1); takes.Add(Active(sink)); }
        Assert.Equal(3, takes.Distinct().Count());

        // At chance 1 a song follows the take, but once the song ends the next item is not a song.
        sink.SongChance = 1;
        sink.SeekNearEnd(4);
        Game.Wait(0.1);
        Assert.True(sink.SongPlaying);
        sink.SeekNearEnd(4);
        Game.Wait(0.1);
        Assert.False(sink.SongPlaying);
    }

    [Fact]
    public void NativeSink_AStingerDucksTheBed_SilenceIsMinus80_DisengageReissuesTheNativePick()
    {
        var sink = Sink4(out _);
        sink.Engage();
        Assert.Null(Game.Playing("Music"));
        sink.PlayBed("Bed_Calm", 1f, 0);
        Game.Wait(0.1);
        // A gain of 1 is 0 dB; the Bell stinger with a 6 dB duck drops the bed to -6 dB.
        Assert.Equal(0f, Game.Player("Bed A").VolumeDb, 2);
        sink.FireStinger("Stinger_Bell", 6, 3);
        Game.Wait(0.5);
        Assert.Equal(-6f, Game.Player("Bed A").VolumeDb, 1);
        sink.MasterGain = 0;
        Game.Wait(0.1);
        // Zero master gain lands on a finite floor of -80 dB.
        Assert.Equal(-80f, Game.Player("Bed A").VolumeDb);
        sink.Disengage();
        // Disengaging hands playback back to the game's music player.
        Assert.NotNull(Game.Playing("Music"));
    }

    [Fact]
    public void Jukebox_SkipsAFileThatWillNotLoad_AndAnEmptyFolderPlaysNothing()
    {
        var sink = Sink4(out _);
        sink.Engage();
        string dir = Directory.CreateTempSubdirectory().FullName;
        var empty = new Jukebox(sink, dir, false);
        empty.Start();
        // An empty folder gives no tracks, no plays and no current id.
        Assert.Equal((0, 0, (string)null), (empty.Count, empty.Plays, empty.Current));

        // a.ogg holds text and will not decode; b.wav is a generated 2 s file.
        File.WriteAllText(Path.Combine(dir, "a.ogg"), "not audio");
        Game.Wav(Path.Combine(dir, "b.wav"), 2);
        var box = new Jukebox(sink, dir, false);
        box.Start();
        Assert.Equal(1, box.Plays);
        Assert.Equal("b.wav", Game.Playing("Bed A"));
        // By 2.5 s the only playable track has ended and started again on the other bed player,
        // counting a second play.
        Game.Wait(2.5);   // the one playable track ends and plays again
        Assert.Equal(2, box.Plays);
        Assert.Equal("b.wav", Game.Playing("Bed B"));
    }

    /// <summary>
    /// Locus carries the machinePresence field that the source needs; NoPresence lacks it.
    /// </summary>
    public sealed class Locus { public double machinePresence; }
    public sealed class NoPresence { public double ascensionClock; }

    [Fact]
    public void LocusSource_MatchesByNameOrSuffixAtTheHighestVersion_NeedsMachinePresence_AndReadsSilenceUnpublished()
    {
        Game.Boot();
        var broker = WorldStateBroker.Instance;
        var other = new LocusSource();
        // A capability whose type has no machinePresence field is not bound, and TryRead reports
        // false.
        broker.Register<NoPresence>(new CapabilityId("locus-state", 1));
        Assert.False(other.TryRead(out _));
        Assert.False(other.Bound);

        // A fresh boot replaces the broker, so the instance is fetched again.
        Game.Boot();
        broker = WorldStateBroker.Instance;
        // b.mod/Locus-State wins at version 3 although its case differs, while locus-state-extra
        // at version 9 is passed over, so the name must end in locus-state.
        foreach (var (name, v) in new[] { ("a.mod/locus-state", 1), ("b.mod/Locus-State", 3), ("locus-state-extra", 9) })
            broker.Register<Locus>(new CapabilityId(name, v));
        var src = new LocusSource();
        Assert.True(src.TryRead(out double silence));
        // A bound source with nothing published reads 0 and still returns true.
        Assert.Equal(0, silence);
        Assert.Equal("b.mod/Locus-State@3", src.BoundId);
        broker.Publish(new CapabilityId("b.mod/Locus-State", 3), new Locus { machinePresence = 1.4 });
        Assert.True(src.TryRead(out double t));
        // A published 1.4 is clamped to 1.
        Assert.Equal(1, t);
    }

    [Fact]
    public void WeatherSource_StormDreadScalesWithStrength_AndOnlyAshOrDreadAreFed()
    {
        var r = new Dictionary<string, object> { ["Severe"] = "Blizzard", ["SevereStrength"] = 0.5, ["Ash"] = 0.3 };
        Assert.True(new WeatherSource(MoodAxis.Dread, () => r).TryRead(out double dread));
        // A storm at strength 0.5 gives 0.45 × 0.5 = 0.225; without a strength key the full 0.45
        // applies.
        Assert.Equal(0.225, dread, 6);
        r.Remove("SevereStrength");
        Assert.Equal(0.45, WeatherSource.DreadOf(r), 6);
        // A null reading yields no value, and axes other than ash and dread are refused at
        // construction.
        Assert.False(new WeatherSource(MoodAxis.Ash, () => null).TryRead(out _));
        Assert.Throws<ArgumentException>(() => new WeatherSource(MoodAxis.Hope));
    }

    [Fact]
    public void EventCountdownSource_QuietWithNothingScheduled_RampsToTheCapAtTheEvent()
    {
        Game.Boot();
        var w = World.Start(0);
        var src = new EventCountdownSource();
        Assert.True(src.TryRead(out double quiet));
        Assert.Equal(0, quiet);
        w.WorldEventManager.ScheduledEventDec = Dec.Database<WorldEventDec>.Get("Eclipse");
        double now = w.Time.CurrentTime.TotalHours % 24;
        // levels is lazy, so each item sets the event time, then reads: 4 h out gives 0, 1.5 h
        // gives 0.3 and the event hour gives 0.6.
        var levels = new[] { 4.0, 1.5, 0.0 }.Select(h => { w.WorldEventManager.ScheduledEventTime = now + h; src.TryRead(out double x); return x; });
        Assert.Equal(new[] { 0, 0.3, 0.6 }, levels.Select(x => Math.Round(x, 6)));
    }

    [Fact]
    public void ViolenceSource_OnlyHostileLivingTargetsCount_AndCombatIdleOnlyWithAHostileFactionOnTheMap()
    {
        Game.Boot();
        var w = World.Start(2);
        var map = w.ActiveMap;
        var colonists = map.GetSpawnedEntities<Human>().ToList();
        var trader = new Agent { Faction = Dec.Database<FactionDec>.Get("Traders") };
        map.Spawn(trader);
        var src = new ViolenceSource();
        double Read() { src.TryRead(out double v); return v; }

        colonists[0].Combat.AttackTarget = colonists[1];   // own faction
        trader.Combat.AttackTarget = colonists[1];         // not hostile
        colonists[1].ActiveTask = new TaskCombatIdle();     // no hostile faction on the map
        // None of these count: a same-faction target, a non-hostile faction's target, and combat
        // idle with no hostile faction present.
        Assert.Equal(0, Read());

        var raider = new Agent { Faction = Dec.Database<FactionDec>.Get("Raiders") };
        map.Spawn(raider);
        // Once a raider is on the map, the colonist's combat-idle task counts.
        Assert.Equal(1, Read());
        colonists[1].ActiveTask = null;
        raider.Combat.AttackTarget = colonists[1];
        Assert.Equal(1, Read());
        // The raider's only target is now dead and the idle task is gone, so nothing counts.
        colonists[1].Kill();
        Assert.Equal(0, Read());
    }

    [Fact]
    public void DeathSource_OnlyThePlayersHumansCount()
    {
        Game.Boot();
        var died = new List<string>();
        // Only a Human of the Player faction is reported, not a hostile human or a player-faction
        // animal.
        DeathSource.OnColonistDied = died.Add;
        var player = Dec.Database<FactionDec>.Get("Player");
        DeathSource.KillPostfix(new Human { Faction = Dec.Database<FactionDec>.Get("Raiders"), ShortNameOrLabel = "raider" });
        DeathSource.KillPostfix(new Agent { Faction = player, ShortNameOrLabel = "dog" });
        DeathSource.KillPostfix(new Human { Faction = player, ShortNameOrLabel = "Ann" });
        Assert.Equal(new[] { "Ann" }, died);
    }

    [Fact]
    public void LoaderRequired_NoticeNamesEveryMod_OneArmingForSeveralCalls_NothingWithTheLoader()
    {
        // Names are joined with commas and a final "and", and the verb and pronoun switch from
        // singular to plural.
        Assert.StartsWith("A needs the RenriMex Mod Loader, which is not running, so it is off", LoaderRequired.Notice(new[] { "A" }).body);
        Assert.StartsWith("A and B need", LoaderRequired.Notice(new[] { "A", "B" }).body);
        Assert.StartsWith("A, B and C need the RenriMex Mod Loader, which is not running, so they are off", LoaderRequired.Notice(new[] { "A", "B", "C" }).body);

        // Probe and Armer are static hooks, replaced for the test and restored in finally.
        var (probe, armer) = (LoaderRequired.Probe, LoaderRequired.Armer);
        try
        {
            var armed = new List<List<string>>();
            LoaderRequired.Armer = (names, _) => armed.Add(names);
            LoaderRequired.Probe = () => false;
            // Clears the AppDomain slot under this key before each phase, so the checks start from
            // an empty state.
            AppDomain.CurrentDomain.SetData("renrimex.nativekit.loaderRequired", null);
            Assert.False(LoaderRequired.Check("A", null));
            Assert.False(LoaderRequired.Check("B", null));
            // Two failing checks arm the notice once, with both names.
            Assert.Equal(new[] { "A", "B" }, Assert.Single(armed));
            LoaderRequired.Probe = () => true;
            AppDomain.CurrentDomain.SetData("renrimex.nativekit.loaderRequired", null);
            // With the loader present, the check passes and arms nothing more.
            Assert.True(LoaderRequired.Check("C", null));
            Assert.Single(armed);
        }
        finally { (LoaderRequired.Probe, LoaderRequired.Armer) = (probe, armer); }
    }

    [Fact]
    public void SongDecay_GatesAbove005_MufflesOnACurve_AndTheClockBleedsThroughEvery90Seconds()
    {
        var console = Game.Boot();
        var decay = new SongDecay();
        decay.Init();
        int bus = AudioServer.GetBusIndex(SongDecay.Bus);
        // At K 0.05 the filter stays off; at 0.5 the third effect is on and the low-pass cutoff is
        // 15225 Hz.
        decay.Tick(0.1, 0.05, false);
        Assert.False(AudioServer.IsBusEffectEnabled(bus, 0));
        decay.Tick(0.1, 0.5, false);
        Assert.True(AudioServer.IsBusEffectEnabled(bus, 2));
        Assert.Equal(15225f, ((AudioEffectLowPassFilter)AudioServer.GetBusEffect(bus, 0)).CutoffHz, 1);

        decay.SetClockStinger(AudioStreamOggVorbis.LoadFromFile(Path.Combine(Game.ModDir, "Assets", "Stinger_Clock.ogg")));
        int Bleeds() => console.ToString().Split('\n').Count(l => l.Contains("The Clock bleeds through"));
        // At K 0.7 nothing bleeds. The first 0.8 tick bleeds once, 89 more seconds add nothing,
        // and the tick 90 s after the first adds the second.
        decay.Tick(1, 0.7, true);
        Assert.Equal(0, Bleeds());
        decay.Tick(1, 0.8, true);
        for (int i = 0; i < 89; i++) decay.Tick(1, 0.8, true);
        Assert.Equal(1, Bleeds());
        decay.Tick(1, 0.8, true);
        Assert.Equal(2, Bleeds());
    }
}
