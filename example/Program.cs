// The host's part: the game folder the build laid out, its decs parsed, the mods' assemblies loaded and
// Init called, the main menu opened, then typed lines from standard input drive the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Ascent.AI;
using Ascent.Entities;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using RenriMex.ModLoader;

// The game folder is the first argument, else a folder named game four levels above the build
// output; GetFullPath resolves the .. parts.
string game = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "game"));
Directory.CreateDirectory(Path.Combine(game, "Music"));
var mods = Directory.GetDirectories(Path.Combine(game, "Mods"));
// Every dll in a mod's Assemblies folder is loaded before Boot; a mod without that folder makes
// GetFiles throw and stops startup.
var assemblies = mods.SelectMany(m => Directory.GetFiles(Path.Combine(m, "Assemblies"), "*.dll")).Select(Assembly.LoadFrom).ToList();
// Boot must follow the loads because the dec parser looks up dec types among the assemblies
// already loaded, so dec types defined in mods are only found this way.
Stubs.Host.Boot(mods.Select(m => Path.Combine(m, "Decs")).ToArray());

var contexts = new List<ModContext>();
// Each concrete type implementing the mod interface gets its own context and instance; Types keeps
// the loadable types of an assembly that partly fails to load.
foreach (var type in assemblies.SelectMany(Types).Where(t => typeof(IRenriMexModContext).IsAssignableFrom(t) && !t.IsAbstract))
{
    var ctx = new ModContext(type.Assembly.GetName().Name);
    // These echo handlers are subscribed before Init, and Emit runs handlers in subscription
    // order, so on each emit they print before any handler the mod itself adds.
    foreach (var e in new[] { "ScoreBedChanged", "ScoreSongStarted", "ColonistDied" })
        ctx.Subscribe(e, p => Console.WriteLine($"[bus] {e} {p}"));
    ((IRenriMexModContext)Activator.CreateInstance(type)).Init(ctx);
    contexts.Add(ctx);
}
MainMenu.IsOpen = true;
// Read after Boot, which replaces the engine's tree; the single Step then runs a first frame with
// the menu open.
var tree = Engine.GetMainLoop();
tree.Step();
Console.WriteLine($"game folder {game}; main menu open. Type help.");

string line;
while ((line = Console.ReadLine()) != null)
{
    var w = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0 || w[0].StartsWith('#')) continue;
    Console.WriteLine("> " + line.Trim());
    string rest = w.Length > 1 ? w[1] : "";
    // Each word after the command becomes a number, and a non-number becomes NaN, so positions
    // match the words: 'weather 0.5 storm 2' gives [0.5, NaN, 2].
    double[] n = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN).ToArray();
    // Null while no world is active; world commands then throw, and the catch below prints the
    // error.
    var world = World.Active;
    try
    {
        switch (w[0])
        {
            case "help":
                Console.WriteLine("help | commands | run <command label> | set <key> <value> | emit <event> [payload] | world | menu | wait <seconds>\n" +
                                  "save <file> | load <file> | attack | calm | schedule <hours> | weather <ash> [<storm> <strength>]\n" +
                                  "locus <machinePresence> <ascensionClock> | players | quit");
                break;
            case "commands":
                foreach (var c in contexts)
                {
                    foreach (var s in c.Settings) Console.WriteLine($"  set {s.Key} <value>   ({s.Label}: {s})");
                    foreach (var label in c.Commands.Keys) Console.WriteLine($"  run {label}");
                }
                break;
            // The first context that has the label runs it; if none has it, First throws and the
            // command is reported as failed.
            case "run": contexts.First(c => c.Commands.ContainsKey(rest)).Run(rest); break;
            case "set": var kv = rest.Split(' ', 2); contexts.First(c => c.Settings.Any(s => s.Key == kv[0])).Set(kv[0], kv[1]); break;
            case "emit": var ev = rest.Split(' ', 2); foreach (var c in contexts) c.Emit(ev[0], ev.Length > 1 ? ev[1] : null); break;
            case "world": World.Start(3); MainMenu.IsOpen = false; Console.WriteLine("world active with 3 colonists"); break;
            case "menu": World.End(); MainMenu.IsOpen = true; Console.WriteLine("main menu"); break;
            // Runs whole frames only: 'wait 1' is 1e6 / 16667 = 59.99, so 59 frames.
            case "wait": tree.Run(n[0]); break;
            // One line per mod: the ModId, a tab, then its data; a mod with no save data writes an
            // empty string after the tab.
            case "save": File.WriteAllLines(rest, contexts.Select(c => c.ModId + "\t" + c.Save())); break;
            case "load":
                var saved = File.ReadAllLines(rest).Select(l => l.Split('\t', 2)).ToDictionary(p => p[0], p => p[1]);
                // A mod missing from the file gets null, which it reads as no saved data.
                foreach (var c in contexts) c.Load(saved.TryGetValue(c.ModId, out var data) ? data : null);
                break;
            case "attack":
                var colonist = world.ActiveMap.GetSpawnedEntities<Human>().First(h => !h.IsDeadOrDowned && h.Faction == FactionDecOf.Player);
                var raider = world.ActiveMap.GetSpawnedEntities<Agent>().FirstOrDefault(a => !a.IsDeadOrDowned && a.Faction.Hostile);
                // Reuses a living hostile agent or spawns one of the first hostile faction among
                // the decs.
                if (raider == null) world.ActiveMap.Spawn(raider = new Agent { Faction = Dec.Database<FactionDec>.List.First(f => f.Hostile), ShortNameOrLabel = "raider" });
                // The music player's frame check counts an agent as fighting when its target is a
                // living agent and their factions are hostile.
                raider.Combat.AttackTarget = colonist;
                Console.WriteLine($"{raider.ShortNameOrLabel} attacks {colonist.ShortNameOrLabel}");
                break;
            case "calm": foreach (var a in world.ActiveMap.GetSpawnedEntities<Agent>()) { a.Combat.AttackTarget = null; a.ActiveTask = null; } break;
            case "schedule":
                world.WorldEventManager.ScheduledEventDec = Dec.Database<WorldEventDec>.List.First();
                // Hours ahead wrap to an hour of the day: at 22.5 h, 'schedule 3' gives 1.5.
                world.WorldEventManager.ScheduledEventTime = (world.Time.CurrentTime.TotalHours + n[0]) % 24;
                break;
            case "weather":
                world.Weather.Ash = n[0];
                var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The storm is the second word as text, and its n entry is NaN; the strength is
                // the third word, else 1.
                world.Weather.Severe = parts.Length > 1 ? parts[1] : null;
                world.Weather.SevereStrength = n.Length > 2 ? n[2] : 1;
                break;
            case "locus":
                var id = new CapabilityId("example.locus/locus-state", 1);
                // Boot gives a fresh broker, so the type is registered once per run before the
                // first publish, which needs it.
                if (!WorldStateBroker.Instance.TryGetPayloadType(id, out _)) WorldStateBroker.Instance.Register<LocusState>(id);
                WorldStateBroker.Instance.Publish(id, new LocusState { machinePresence = (float)n[0], ascensionClock = (float)n[1], contractVersion = 1 });
                break;
            case "players": Players(Ascent.Engine.GameRoot.MainNode); break;
            case "quit": return;
            default: Console.WriteLine("unknown; type help"); break;
        }
    }
    catch (Exception e) { Console.WriteLine($"{w[0]} failed: {e.Message}"); }
}

static IEnumerable<Type> Types(Assembly a)
{
    try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
}

static void Players(Node node)
{
    if (node is AudioStreamPlayer p)
        Console.WriteLine($"  {p.Name,-20} bus={p.Bus,-6} stream={p.Stream?.ResourceName ?? "-",-24} vol={p.VolumeDb,6:0.0}dB pos={p.GetPlaybackPosition(),6:0.0}s {(p.Playing ? "playing" : "stopped")}");
    foreach (var c in node.Children) Players(c);
}

/// <summary>The payload another mod publishes as locus-state.</summary>
sealed class LocusState
{
    public float machinePresence;
    public float ascensionClock;
    public int contractVersion;
}
