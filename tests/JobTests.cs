/*
 * Drives the mod end to end through the Game test harness. Each test builds a Game, which runs the
 * mod's init, enters a world with World(), then advances time with Wait. It then checks what the
 * audio players, the event bus, the log and the director report. Several tests steer the world
 * directly, by spawning hostiles, scheduling events or setting weather, or run the mod's dev
 * commands through Ctx. Marker files written into Game.AsmDir arm scripted runs at init, so tests
 * that write them delete them in a finally block to keep later tests from starting those runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Ascent.Audio;
using Ascent.Entities;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using HarmonyLib;
using RenriMex.ModLoader;
using RenriMex.NativeKit;
using Xunit;

namespace ReactiveScore.Tests;

/// <summary>One test a job of JOBS.md, each from the mod's start: Init, a world, stepped frames.</summary>
public class JobTests
{
    /// <summary>
    /// Payload that another mod publishes through the world-state broker. Its public field names
    /// are what the locus source reads; RuleTests shows that a type without machinePresence does
    /// not bind.
    /// </summary>
    public sealed class LocusPayload { public float machinePresence, ascensionClock; public int contractVersion; }

    /// <summary>
    /// Returns the resource name of the stream on the player named Stinger, or null when it has no
    /// stream, so assertions can check which stinger fired last.
    /// </summary>
    static string Stinger() => Game.Player("Stinger").Stream?.ResourceName;

    [Fact]
    public void Job01_Loading_RegistersSettingsCommandsSaveDataAndPatches_AndArmsTheRuns()
    {
        // Each marker file arms one scripted run at init, one per private run field checked below.
        var markers = new[] { "SMOKE", "SMOKE_SONGS", "SMOKE_DEMO", "SMOKE_PLAYLIST" };
        foreach (var m in markers) File.WriteAllText(Path.Combine(Game.AsmDir, m), "");
        try
        {
            var g = new Game();
            // Select keeps the order in which the settings were registered, so this also checks
            // their sequence.
            Assert.Equal(new[] { "mode", "shuffle", "volume", "songs" }, g.Ctx.Settings.Select(s => s.Key));
            Assert.Contains("Rescan my playlist", g.Ctx.Commands.Keys);
            Assert.Contains("Skip track (my playlist)", g.Ctx.Commands.Keys);
            // Only the "Score: " commands are counted; the two playlist commands above have other
            // names and fall outside the 18.
            Assert.Equal(18, g.Ctx.Commands.Keys.Count(k => k.StartsWith("Score: ")));
            // A fresh game with no cooldowns yet saves as an empty string; Job14 shows the save
            // gains entries once a stinger has fired.
            Assert.Equal("", g.Ctx.Save());
            var mp = typeof(MusicPlayer);
            // Assert.Single demands exactly one prefix on each of the two music entry points and
            // one postfix on Agent.Kill, so patching twice would fail here too.
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(mp, "PlayNextTrack")).Prefixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(mp, "StartCombatTrack")).Prefixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Agent), "Kill")).Postfixes);
            // Reads the mod's private fields by name; each must be non-null, showing that the four
            // markers armed their runs.
            foreach (var f in new[] { "_smoke", "_songSmoke", "_songDemo", "_playlistSmoke" }) Assert.NotNull(g.Field<object>(f));
            g.World();
            Assert.NotNull(g.Director);   // the frame hook built the score at world-active
        }
        finally { foreach (var m in markers) File.Delete(Path.Combine(Game.AsmDir, m)); }
    }

    [Fact]
    public void Job02_ReactiveScore_CalmAtPeace_AndTheGamesPlayerBackOnLeaving()
    {
        var g = new Game();
        // Before a world exists, the game's own music player is on a native track.
        Assert.Equal("native_track_2", Game.Playing("Music"));
        g.World();
        // Five seconds let the director pick its first bed and the sink take over from the native
        // music.
        Game.Wait(5);
        // "decs" is the source the binder reports when the score came from dec files rather than
        // the sheet defaults.
        Assert.Equal("decs", g.Mod.BuiltFrom);
        Assert.Contains(("ScoreBedChanged", (object)"Bed_Calm"), g.Bus);
        Assert.Equal("Bed_Calm.ogg", Game.Playing("Bed A"));
        Assert.Null(Game.Playing("Music"));
        // Leaving to the menu disengages the director; the bed player stops and the game's music
        // player resumes.
        g.Menu();
        Assert.False(g.Director.Engaged);
        Assert.Null(Game.Playing("Bed A"));
        Assert.NotNull(Game.Playing("Music"));
    }

    [Fact]
    public void Job03_Violence_HostileEngagementBringsCombatAndBreach_ThenAllClear()
    {
        var g = new Game();
        var w = g.World();
        // Only a hostile faction's attack counts as violence (see the ViolenceSource test), which
        // is why the raider gets the Raiders faction.
        var colonist = w.ActiveMap.GetSpawnedEntities<Human>().First();
        var raider = new Agent { Faction = Dec.Database<FactionDec>.Get("Raiders") };
        w.ActiveMap.Spawn(raider);
        raider.Combat.AttackTarget = colonist;
        Game.Wait(15);
        Assert.Equal("Bed_Combat", g.Director.CurrentBedId);
        Assert.Equal("Stinger_Breach.ogg", Stinger());
        // Ending the attack starts the combat hold: five seconds later the director still reports
        // combat, and by 13 s it has released to Bed_Calm.
        raider.Combat.AttackTarget = null;
        Game.Wait(5);
        Assert.True(g.Director.InCombat);   // the hold
        Game.Wait(8);
        Assert.Equal("Bed_Calm", g.Director.CurrentBedId);
        // AllClear plays here because the fight lasted about 15 s; RuleTests shows that a 5 s
        // skirmish releases without it.
        Assert.Equal("Stinger_AllClear.ogg", Stinger());
    }

    [Fact]
    public void Job04_DreadCountdown_RampsOverTheLastHours()
    {
        var g = new Game();
        var w = g.World();
        // Scheduling a world event 1.5 h ahead of the current time starts the dread countdown.
        w.WorldEventManager.ScheduledEventDec = Dec.Database<WorldEventDec>.Get("Eclipse");
        w.WorldEventManager.ScheduledEventTime = w.Time.CurrentTime.TotalHours + 1.5;
        Game.Wait(1);
        double early = g.Director.Target.Dread;
        Game.Wait(36);   // an hour of game time
        // The ranges fit a linear ramp of 0.2 dread per hour that reaches 0.6 at the event. At 1.5
        // h out it gives 0.3, and one game hour later, at 0.5 h out, it gives 0.5.
        Assert.InRange(early, 0.25, 0.35);
        Assert.InRange(g.Director.Target.Dread, 0.45, 0.55);
        // A time of 22.5 h and an event time of 0.5 put the event 2 h away across midnight, so the
        // ramp gives 0.2.
        w.Time.CurrentTime = TimeSpan.FromHours(22.5);   // late evening, the event just after midnight
        w.WorldEventManager.ScheduledEventTime = 0.5;
        Game.Wait(1);
        Assert.InRange(g.Director.Target.Dread, 0.15, 0.25);
    }

    [Fact]
    public void Job05_Weather_StormFeedsDreadAndAshFeedsAsh()
    {
        var g = new Game();
        var w = g.World();
        // A severe storm feeds dread and the ash level feeds the ash axis; RuleTests shows that a
        // storm without a strength value reads 0.45 dread, the lower bound checked here.
        w.Weather.Severe = "AshStorm";
        w.Weather.Ash = 0.9;
        // Sixty seconds let the vector approach the readings; the ranges allow for it still
        // moving, so ash read at 0.9 need only reach 0.7.
        Game.Wait(60);
        Assert.InRange(g.Director.Vector.Dread, 0.45, 0.5);
        Assert.InRange(g.Director.Vector.Ash, 0.7, 0.9);
        // With ash high, the nearest bed becomes Bed_Ashfall.
        Assert.Equal("Bed_Ashfall", g.Director.CurrentBedId);
    }

    [Fact]
    public void Job06_Locus_AnotherModsCapabilityDrivesMachineAndTheDoomClock()
    {
        var g = new Game();
        g.World();
        // Registered under another mod's prefix; as in RuleTests, a name ending in locus-state is
        // matched, so the source binds without being told the id.
        var id = new CapabilityId("other.mod/locus-state", 1);
        WorldStateBroker.Instance.Register<LocusPayload>(id);
        WorldStateBroker.Instance.Publish(id, new LocusPayload { machinePresence = 0.8f, ascensionClock = 0.75f });
        Game.Wait(20);
        Assert.True(g.Field<LocusSource>("_locus").Bound);
        // The range allows the machine axis to be anywhere from partway to fully at the published
        // 0.8.
        Assert.InRange(g.Director.Vector.Machine, 0.2, 0.8);
        // The ascension clock reaches song decay as its doom-clock value K, to three places.
        Assert.Equal(0.75, g.Field<SongDecay>("_decay").K, 3);
    }

    [Fact]
    public void Job07_Events_BusEventsAndADeathGiveImpulsesAndStingers()
    {
        var g = new Game();
        var w = g.World();
        // RaidIncoming with a null payload must still give the HorizonDust stinger and a dread
        // impulse above 0.4.
        g.Ctx.Emit("RaidIncoming", null);
        Game.Wait(0.5);
        Assert.Equal("Stinger_HorizonDust.ogg", Stinger());
        Assert.True(g.Director.Vector.Dread > 0.4);
        // Eleven seconds separate the two stingers; RuleTests shows that a stinger within a few
        // seconds of another can be held back by the gap.
        Game.Wait(11);
        var colonist = w.ActiveMap.GetSpawnedEntities<Human>().First();
        // A real death of a player colonist: the bus records ColonistDied with the colonist's
        // short name, the Bell stinger fires and loss rises above 0.8.
        colonist.Health.Kill();
        Game.Wait(0.5);
        Assert.Contains(("ColonistDied", (object)colonist.ShortNameOrLabel), g.Bus);
        Assert.Equal("Stinger_Bell.ogg", Stinger());
        Assert.True(g.Director.Vector.Loss > 0.8);
    }

    [Fact]
    public void Job08_Takes_ABedWithSeveralTracksPlaysThemInTurnWithAnOverlap()
    {
        // Copies the shipped Score.xml into a temp folder, replacing Bed_Calm's single Track with
        // a two-item Tracks list, so the calm bed has two takes.
        string decs = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(decs, "Score.xml"), File.ReadAllText(Path.Combine(Game.ModDir, "Decs", "Score.xml"))
            .Replace("<Track>Bed_Calm.ogg</Track>", "<Tracks><li>Bed_Calm.ogg</li><li>Bed_Reprieve.ogg</li></Tracks>"));
        var g = new Game(decs);
        // With songs off no radio song can follow a take, so what comes after the first take is
        // the other one.
        g.Ctx.Set("songs", "false");
        g.World();
        Game.Wait(1);
        string first = Game.Playing("Bed A");
        // Either take may come first, so only membership is checked.
        Assert.Contains(first, new[] { "Bed_Calm.ogg", "Bed_Reprieve.ogg" });
        Game.Wait(22);   // 8 s before the end of the 30 s take
        Assert.Equal(first, Game.Playing("Bed A"));
        // Bed A still holds the first take while Bed B has started the other, so the end of one
        // overlaps the start of the next.
        Assert.Equal(first == "Bed_Calm.ogg" ? "Bed_Reprieve.ogg" : "Bed_Calm.ogg", Game.Playing("Bed B"));
    }

    [Fact]
    public void Job09_Songs_SongNowPlaysOnRadio_AndTheSettingTurnsThemOff()
    {
        var g = new Game();
        g.World();
        // With songs off the command plays nothing on the Radio bus; turning the setting back on
        // lets the same command start exactly one song.
        g.Ctx.Set("songs", "false");
        g.Ctx.Run("Score: song now");
        Game.Wait(1);
        Assert.DoesNotContain(Game.Players(), p => p.Playing && p.Bus == "Radio");
        g.Ctx.Set("songs", "true");
        g.Ctx.Run("Score: song now");
        Game.Wait(1);
        var song = Assert.Single(Game.Players(), p => p.Playing && p.Bus == "Radio");
        Assert.Equal("Placeholder_Song.ogg", song.Stream.ResourceName);
        // The bus event carries the radio dec name, without the file extension.
        Assert.Contains(("ScoreSongStarted", (object)"Placeholder_Song"), g.Bus);
    }

    [Fact]
    public void Job10_SongDecay_TheDoomClockDrivesTheRadioEffectsAndTheClockBleedsThrough()
    {
        var g = new Game();
        g.World();
        g.Ctx.Run("Score: song now");
        // At a doom clock of 0.9, the Radio bus's first effect, a low-pass filter, is on and cut
        // below 20 kHz, and the clock stinger plays on its own overlay player.
        g.Ctx.Run("Score: doom clock 0.9 (song decay)");
        Game.Wait(1);
        int radio = AudioServer.GetBusIndex("Radio");
        Assert.True(AudioServer.IsBusEffectEnabled(radio, 0));
        Assert.True(((AudioEffectLowPassFilter)AudioServer.GetBusEffect(radio, 0)).CutoffHz < 20000);
        Assert.Equal("Stinger_Clock.ogg", Game.Playing("Song Decay Overlay"));
        // Clearing the doom clock switches the filter off again within half a second.
        g.Ctx.Run("Score: doom clock clear");
        Game.Wait(0.5);
        Assert.False(AudioServer.IsBusEffectEnabled(radio, 0));
    }

    [Fact]
    public void Job11_MyPlaylist_PlaysThePlayersFilesInOrder_SkipsAndRescans()
    {
        var g = new Game();
        // a.ogg is a copy of the Bell stinger, about 8 s long; b.wav is a generated 20 s file.
        Directory.CreateDirectory(Game.MusicDir);
        File.Copy(Path.Combine(Game.ModDir, "Assets", "Stinger_Bell.ogg"), Path.Combine(Game.MusicDir, "a.ogg"));
        Game.Wav(Path.Combine(Game.MusicDir, "b.wav"), 20);
        // With shuffle off, the files play in list order, a then b, which the assertions below
        // rely on.
        g.Ctx.Set("shuffle", "false");
        g.World();
        g.Ctx.Set("mode", "My playlist");
        Game.Wait(1);
        Assert.Equal("a.ogg", Game.Playing("Bed A"));
        // Starting the playlist also writes a README.txt into the music folder.
        Assert.True(File.Exists(Path.Combine(Game.MusicDir, "README.txt")));
        Game.Wait(8);   // a.ogg ends after 8 s
        // The bed players alternate, so the second file starts on Bed B.
        Assert.Equal("b.wav", Game.Playing("Bed B"));
        // Skipping past b.wav wraps to a.ogg, back on Bed A.
        g.Ctx.Run("Skip track (my playlist)");
        Assert.Equal("a.ogg", Game.Playing("Bed A"));
        Game.Wav(Path.Combine(Game.MusicDir, "c.wav"), 5);
        // The rescan picks up c.wav and logs the new count of three.
        g.Ctx.Run("Rescan my playlist");
        Assert.Contains("rescan -> 3", g.Log);
        // Overwrites every file with text, so none decodes.
        foreach (var f in new[] { "a.ogg", "b.wav", "c.wav" }) File.WriteAllText(Path.Combine(Game.MusicDir, f), "not audio");
        g.Ctx.Run("Skip track (my playlist)");   // none loads: each is tried once, then the list waits
        // Splitting on the phrase yields one more piece than there are matches, so three failures
        // mean each file was tried once and not retried in a loop.
        Assert.Equal(3, g.Log.Split("could not load").Length - 1);
    }

    [Fact]
    public void Job12_GamesOwnMusic_TheModStaysOut_AndModesHandOverCleanly()
    {
        var g = new Game();
        // The mode is set before the world is built, so the mod never engages the sink or emits
        // bus events.
        g.Ctx.Set("mode", "Game's own music");
        g.World();
        Game.Wait(2);
        Assert.False(NativeSink.Engaged);
        Assert.NotNull(Game.Playing("Music"));
        Assert.Empty(g.Bus);
        // Switching to the reactive score engages it and silences the game's music.
        g.Ctx.Set("mode", "Reactive score");
        Game.Wait(2);
        Assert.Equal("Bed_Calm", g.Director.CurrentBedId);
        Assert.Null(Game.Playing("Music"));
        g.Ctx.Set("mode", "My playlist");
        Game.Wait(1);
        // In playlist mode the sink stays engaged while the director is not.
        Assert.True(NativeSink.Engaged && !g.Director.Engaged);
        Assert.Null(Game.Playing("Music"));
        g.Ctx.Set("mode", "Game's own music");
        Game.Wait(1);
        Assert.False(NativeSink.Engaged);
        Assert.NotNull(Game.Playing("Music"));
        // Returning to the game's music must also stop every Bed player, not only disengage the
        // sink.
        Assert.DoesNotContain(Game.Players(), p => p.Playing && p.Name.StartsWith("Bed"));
    }

    [Fact]
    public void Job13_Volume_ScalesEveryBed()
    {
        var g = new Game();
        g.World();
        Game.Wait(6);
        // Bed A sits at the 0.8 bed gain times the volume setting, 0.8 by default and 0.4 for
        // "40", compared in decibels to two places.
        Assert.Equal(Mathf.LinearToDb(0.8f * 0.8f), Game.Player("Bed A").VolumeDb, 2);
        g.Ctx.Set("volume", "40");
        Game.Wait(0.1);
        Assert.Equal(Mathf.LinearToDb(0.8f * 0.4f), Game.Player("Bed A").VolumeDb, 2);
    }

    [Fact]
    public void Job14_SaveData_CooldownsRestoreWhetherLoadedBeforeOrAfterTheBuild()
    {
        var g = new Game();
        g.World();
        // Firing RaidIncoming puts HorizonDust on its cooldown, which the save carries as a
        // "Stinger_HorizonDust=" entry.
        g.Ctx.Emit("RaidIncoming", null);
        Game.Wait(1);
        Assert.Equal("Stinger_HorizonDust.ogg", Stinger());
        string save = g.Ctx.Save();
        Assert.Contains("Stinger_HorizonDust=", save);

        var before = new Game();
        // Loaded before any world exists, the data must wait for the director, and saving again
        // before then reproduces the same text.
        before.Ctx.Load(save);
        Assert.Equal(save, before.Ctx.Save());
        before.World();
        before.Ctx.Emit("RaidIncoming", null);
        Game.Wait(1);
        // Null means the stinger stayed silent on its restored cooldown.
        Assert.Null(Stinger());

        var after = new Game();
        after.World();
        // Loaded after the world and director exist, the cooldown must still apply.
        after.Ctx.Load(save);
        after.Ctx.Emit("RaidIncoming", null);
        Game.Wait(1);
        Assert.Null(Stinger());
    }

    [Fact]
    public void Job15_DevCommands_EachDoesItsPart()
    {
        var g = new Game();
        var w = g.World();
        g.Ctx.Run("Score: explain");
        // explain logs the director's state, including the current bed.
        Assert.Contains("bed=Bed_Calm", g.Log);
        g.Ctx.Run("Score: song now");
        Game.Wait(0.5);
        Assert.Contains(Game.Players(), p => p.Playing && p.Bus == "Radio");
        g.Ctx.Run("Score: jump to the end of this take/song");
        // The log reports the new position, 36 s of 40, which leaves 4 s of the song.
        Assert.Contains("jumped to 36.0 s of 40.0", g.Log);
        g.Ctx.Run("Score: violence ON (force)");
        Game.Wait(2);
        Assert.True(g.Director.InCombat);
        g.Ctx.Run("Score: violence OFF (query)");
        // OFF returns the source to querying the world, leaving Force null.
        Assert.Null(g.Field<ViolenceSource>("_violence").Force);
        g.Ctx.Run("Score: event RaidIncoming");
        g.Ctx.Run("Score: event ColonistDied");
        Game.Wait(0.2);
        // The ColonistDied event alone raises loss above 0.8, as the real death does in Job07.
        Assert.True(g.Director.Vector.Loss > 0.8);
        g.Ctx.Run("Score: machine 0.7 + dread 0.8");
        Game.Wait(1);
        Assert.Equal(0.8, g.Director.Target.Dread, 3);
        g.Ctx.Run("Score: knobs clear");
        g.Ctx.Run("Score: doom clock 0.3 (song decay)");
        Game.Wait(0.1);
        // The doom clock set by command reaches K; decay explain then logs it with two decimals.
        Assert.Equal(0.3, g.Field<SongDecay>("_decay").K, 3);
        g.Ctx.Run("Score: decay explain");
        Assert.Contains("decay: doom clock=0.30", g.Log);
        g.Ctx.Run("Score: doom clock clear");
        g.Ctx.Run("Score: locus explain");
        // No capability is registered in this test, so the locus source reports unbound.
        Assert.Contains("locus: bound=False", g.Log);
        g.Ctx.Run("Score: spawn RaidersLow (REAL hostiles)");
        // The RaidersLow spawn puts three raiders on the map.
        Assert.Equal(3, w.ActiveMap.GetSpawnedEntities<Agent>().Count(a => a.Faction.DecName == "Raiders"));
        g.Ctx.Run("Score: KILL a colonist (destructive, dev)");
        Assert.Single(w.ActiveMap.GetSpawnedEntities<Human>(), h => h.IsDeadOrDowned);
    }

    /// <summary>
    /// Each row gives a marker, how long to step the game, the log line that marks success, and a
    /// text that must not appear. For the demo that text is the bare "FAIL", so any line containing
    /// it fails the run.
    /// </summary>
    [Theory]
    [InlineData("SMOKE", 330, "SMOKE DONE", "SMOKE-FAIL")]
    [InlineData("SMOKE_SONGS", 50, "SSMOKE DONE", "SSMOKE-FAIL")]
    [InlineData("SMOKE_DEMO", 120, "DEMO DONE", "FAIL")]
    [InlineData("SMOKE_PLAYLIST", 40, "PSMOKE DONE", "PSMOKE-FAIL")]
    public void Job16_Runs_StepThroughAndLogTheirLines(string marker, double seconds, string done, string fail)
    {
        File.WriteAllText(Path.Combine(Game.AsmDir, marker), "");
        try
        {
            var g = new Game();
            Directory.CreateDirectory(Game.MusicDir);
            // Two 6 s files give the playlist run something to play and skip through.
            Game.Wav(Path.Combine(Game.MusicDir, "a.wav"), 6);
            Game.Wav(Path.Combine(Game.MusicDir, "b.wav"), 6);
            g.World();
            Game.Wait(seconds);
            Assert.Contains(done, g.Log);
            Assert.DoesNotContain(fail, g.Log);
        }
        finally { File.Delete(Path.Combine(Game.AsmDir, marker)); }
    }

    [Fact]
    public void Job17_LoaderGuard_OneNoticeOnTheFirstMenuFrame_NamingEveryMod_AndNoneWithTheLoader()
    {
        // A boot without the loader logs this mod's one-line reason at once.
        var console = Game.Boot();
        Assert.Contains("Reactive Score needs the RenriMex Mod Loader, which is not running: not started this session.", console.ToString());
        // A second mod asks for the loader, but nothing is shown while the menu is closed.
        LoaderRequired.Check("Other Mod", null);
        Game.Wait(0.5);
        Assert.DoesNotContain("[dialog]", console.ToString());
        // On the first menu frame a single dialog names both mods; another half second adds no
        // second dialog.
        MainMenu.IsOpen = true;
        Game.Wait(0.5);
        Assert.Contains("Reactive Score and Other Mod need the RenriMex Mod Loader", console.ToString());
        Game.Wait(0.5);
        Assert.Single(console.ToString().Split('\n'), l => l.StartsWith("[dialog]"));

        // With assemblies of these two names in the domain, a fresh boot and a menu frame print
        // nothing at all.
        foreach (var name in new[] { "AshLoader", "AshHarmony" })
            System.Reflection.Emit.AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(name), System.Reflection.Emit.AssemblyBuilderAccess.Run);
        console = Game.Boot();
        MainMenu.IsOpen = true;
        Game.Wait(0.5);
        Assert.Equal("", console.ToString());
    }
}
