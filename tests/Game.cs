/*
 * Gives each test a freshly booted game with the mod running. Boot clears process-wide state left
 * by earlier tests (Harmony patches under the mod's id, NativeSink.Engaged, the loader notice in
 * the AppDomain, the Music folder), sends Console output to a new writer, then boots the host with
 * the mod's decs. The constructor subscribes Bus to three events and only then runs the mod's
 * Init, opens the main menu and steps time. World and Menu switch between a running world and the
 * menu and step frames after each switch. Players, Playing and Wav let tests inspect audio and
 * build silent clips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ascent.Engine;
using Ascent.UI;
using Godot;
using HarmonyLib;
using RenriMex.ModLoader;

namespace ReactiveScore.Tests;

/// <summary>The host's part for a test: a booted game, the mod's Init with a ModContext, the main menu
/// open, then worlds and stepped frames. The console (the mod's log) is captured.</summary>
sealed class Game
{
    public static readonly string AsmDir = AppContext.BaseDirectory;
    public static readonly string ModDir = Path.GetFullPath(Path.Combine(AsmDir, ".."));
    public static readonly string MusicDir = Path.GetFullPath(Path.Combine(ModDir, "..", "..", "Music"));

    public readonly ReactiveScoreMod Mod = new ReactiveScoreMod();
    public readonly ModContext Ctx = new ModContext("ReactiveScore");
    public readonly List<(string, object)> Bus = new List<(string, object)>();
    readonly StringWriter _console;

    public Game(string decsDir = null)
    {
        _console = Boot(decsDir);
        // Subscribing before Init lets Bus also record events emitted during Init. Each lambda
        // captures its own e, so entries carry the event name with the payload.
        foreach (var e in new[] { "ScoreBedChanged", "ScoreSongStarted", "ColonistDied" }) Ctx.Subscribe(e, p => Bus.Add((e, p)));
        Mod.Init(Ctx);
        MainMenu.IsOpen = true;
        Wait(0.1);
    }

    /// <summary>A new game process as far as static state goes: no patches, the seam released, no loader notice yet.</summary>
    public static StringWriter Boot(string decsDir = null)
    {
        new Harmony("renrimex.reactivescore").UnpatchAll("renrimex.reactivescore");
        // The null target in SetValue means Engaged is a static property, so its value would
        // otherwise carry over from the previous test.
        typeof(NativeSink).GetProperty("Engaged").SetValue(null, false);
        AppDomain.CurrentDomain.SetData("renrimex.nativekit.loaderRequired", null);
        // Deleting recursively removes whatever earlier tests wrote two levels above ModDir.
        if (Directory.Exists(MusicDir)) Directory.Delete(MusicDir, true);
        var console = new StringWriter();
        // Each Boot installs a new writer. Log reads only the writer this Game kept, so it shows
        // output from this boot on.
        Console.SetOut(console);
        Stubs.Host.Boot(decsDir ?? Path.Combine(ModDir, "Decs"));
        return console;
    }

    public string Log => _console.ToString();
    public ScoreDirector Director => Field<ScoreDirector>("_director");
    /// <summary>
    /// A wrong field name makes GetField return null, and the call then throws
    /// NullReferenceException instead of returning a default.
    /// </summary>
    public T Field<T>(string name) => (T)typeof(ReactiveScoreMod).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Mod);

    public Ascent.Worlds.World World(int colonists = 3)
    {
        // The world starts while the menu is still flagged open. Clearing the flag and stepping
        // half a second lets the mod react to both changes before the test checks anything.
        var w = Ascent.Worlds.World.Start(colonists);
        MainMenu.IsOpen = false;
        Wait(0.5);
        return w;
    }

    public void Menu() { Ascent.Worlds.World.End(); MainMenu.IsOpen = true; Wait(0.5); }

    public static void Wait(double seconds) => Engine.GetMainLoop().Run(seconds);

    public static IEnumerable<AudioStreamPlayer> Players(Node n = null)
    {
        n ??= GameRoot.MainNode;
        if (n is AudioStreamPlayer p) yield return p;
        // The walk is depth-first and yields a node before its children. Starting from
        // GameRoot.MainNode, it finds players anywhere in the tree.
        foreach (var c in n.Children) foreach (var q in Players(c)) yield return q;
    }

    /// <summary>
    /// First throws InvalidOperationException when no player has that name.
    /// </summary>
    public static AudioStreamPlayer Player(string name) => Players().First(p => p.Name == name);

    /// <summary>The file a player is playing, or null.</summary>
    public static string Playing(string name) { var p = Player(name); return p.Playing ? p.Stream.ResourceName : null; }

    /// <summary>A RIFF/WAVE file of silence: 8 kHz, 8-bit mono.</summary>
    public static void Wav(string path, double seconds)
    {
        // One byte per sample at 8000 samples per second, so 0.5 seconds gives n = 4000 data
        // bytes.
        int n = (int)(8000 * seconds);
        using var w = new BinaryWriter(File.Create(path));
        // The RIFF size counts the bytes after this field: 4 for "WAVE", 24 for the fmt chunk, 8
        // for the data header, plus n.
        w.Write("RIFF".ToCharArray()); w.Write(36 + n); w.Write("WAVEfmt ".ToCharArray());
        // The fmt chunk holds size 16, PCM format 1, one channel and 8000 Hz. It then gives a byte
        // rate of 8000 (8000 × 1 channel × 1 byte), block align 1 and 8 bits per sample.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
        // Unsigned 8-bit PCM centres on 128, so every sample is silence.
        w.Write("data".ToCharArray()); w.Write(n); w.Write(Enumerable.Repeat((byte)128, n).ToArray());
    }
}
