// Stand-in for the game (namespaces Ascent.*): the active world and its clock, map, factions, scheduled
// event and weather; agents with a faction, a target, a task and health; the agent-group spawner (no AI);
// the game's own music rotation; the main menu flag and the dialog maker.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace Ascent.Engine
{
    public static class GameRoot
    {
        public static Node MainNode { get; internal set; } = new Node { Name = "Main" };
    }

    public enum Direction { North, East, South, West }

    public static class VectorExtensions
    {
        public static Vector3I ToMapSpace(Vector3 world) => new Vector3I((int)Math.Floor(world.X), (int)Math.Floor(world.Y), (int)Math.Floor(world.Z));
    }
}

namespace Ascent.Worlds
{
    public class FactionDec : Dec.Dec
    {
        /// <summary>Hostile to every other faction.</summary>
        public bool Hostile;
    }

    public class WorldEventDec : Dec.Dec { }

    public static class FactionDecOf
    {
        public static FactionDec Player => Dec.Database<FactionDec>.Get("Player");
    }

    public sealed class FactionManager
    {
        public bool IsRelationshipHostile(FactionDec a, FactionDec b) => a != b && (a.Hostile || b.Hostile);
    }

    public sealed class WorldEventManager
    {
        public WorldEventDec ScheduledEventDec;
        /// <summary>Hour of the day the event is due at.</summary>
        public double ScheduledEventTime;
    }

    public sealed class WorldTime
    {
        public TimeSpan CurrentTime = TimeSpan.FromHours(8);
    }

    public sealed class Weather
    {
        public double Ash;
        public string Severe;
        public double SevereStrength = 1;
    }

    public sealed class World
    {
        public const double GameSecondsPerRealSecond = 100;
        public static World Active { get; private set; }

        public WorldTime Time { get; } = new WorldTime();
        public Map ActiveMap { get; } = new Map();
        public FactionManager FactionManager { get; } = new FactionManager();
        public WorldEventManager WorldEventManager { get; } = new WorldEventManager();
        public Weather Weather { get; } = new Weather();

        /// <summary>Host: a new world with colonists of the player faction becomes active.</summary>
        public static World Start(int colonists)
        {
            End();
            var w = new World();
            for (int i = 1; i <= colonists; i++)
                w.ActiveMap.Spawn(new Human { Faction = FactionDecOf.Player, ShortNameOrLabel = "Colonist " + i, PositionWorld = new Vector3(30 + i, 0, 30) });
            Active = w;
            Godot.Engine.GetMainLoop().ProcessFrame += w.Tick;
            return w;
        }

        /// <summary>Host: the world is left.</summary>
        public static void End()
        {
            if (Active != null) Godot.Engine.GetMainLoop().ProcessFrame -= Active.Tick;
            Active = null;
        }

        void Tick() => Time.CurrentTime += TimeSpan.FromSeconds(GameSecondsPerRealSecond * SceneTree.FrameUsec / 1e6);
    }
}

namespace Ascent.AI
{
    public class AgentTask { public Entity AttackTarget; }
    public sealed class TaskCombatIdle : AgentTask { }

    public class AgentGroupDec : Dec.Dec
    {
        public FactionDec Faction;
        public int Count = 3;
    }

    public sealed class AgentGroup
    {
        /// <summary>Places the group's agents, of its faction, at the first places offered. They have no AI.</summary>
        public IEnumerable<Agent> SpawnAgents(AgentGroupDec group, Map map, List<(Vector3I, Direction)> places, string reason)
        {
            foreach (var (cell, _) in places.Take(group.Count))
            {
                var a = new Agent { Faction = group.Faction, ShortNameOrLabel = group.DecName, PositionWorld = new Vector3(cell.X, cell.Y, cell.Z) };
                map.Spawn(a);
                yield return a;
            }
        }
    }

    public sealed class AgentGroupManager
    {
        public AgentGroup SpawnGroup(AgentGroupDec group, Map map) => new AgentGroup();
    }
}

namespace Ascent.Entities
{
    public class Entity
    {
        public Vector3 PositionWorld;
    }

    public sealed class CombatTracker { public Entity AttackTarget; }

    public sealed class HealthTracker
    {
        readonly Agent _owner;
        public HealthTracker(Agent owner) => _owner = owner;
        public void Kill() => _owner.Kill();
    }

    public class Agent : Entity
    {
        bool _dead;
        public Agent() => Health = new HealthTracker(this);

        public FactionDec Faction;
        public string ShortNameOrLabel;
        public CombatTracker Combat = new CombatTracker();
        public AgentTask ActiveTask;
        public HealthTracker Health { get; }
        public bool IsDeadOrDowned => _dead;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill()
        {
            _dead = true;
            Combat.AttackTarget = null;
            ActiveTask = null;
        }
    }

    public sealed class Human : Agent { }
}

namespace Ascent.Maps
{
    public struct AabbI
    {
        public Vector3I Position, Size;
        public Vector3I Center => new Vector3I(Position.X + Size.X / 2, Position.Y + Size.Y / 2, Position.Z + Size.Z / 2);
    }

    public sealed class MapData
    {
        public AabbI BoundsAabbI = new AabbI { Size = new Vector3I(64, 16, 64) };
    }

    public sealed class Map
    {
        readonly List<Entity> _entities = new List<Entity>();
        public MapData Data { get; } = new MapData();
        public AgentGroupManager AgentGroupManager { get; } = new AgentGroupManager();

        /// <summary>Host and spawner: the entity is on the map.</summary>
        public void Spawn(Entity e) => _entities.Add(e);
        public IEnumerable<T> GetSpawnedEntities<T>() where T : Entity => _entities.OfType<T>().ToList();
        public int GetTerrainHeightAtPosition(int x, int z) => 0;
    }
}

namespace Ascent.UI
{
    public static class MainMenu
    {
        public static bool IsOpen { get; set; }
    }

    public static class DialogMaker
    {
        public static void MakeTextBoxWithConfirm(string title, string body, Action onConfirm)
        {
            Console.WriteLine($"[dialog] {title}\n{body}\n[OK]");
            onConfirm?.Invoke();
        }
    }
}

namespace Ascent.Audio
{
    /// <summary>The game's own rotation: silent tracks of a set length, the next one picked a few seconds after
    /// one ends, and a combat track while an agent of the map fights a hostile.</summary>
    public sealed class MusicPlayer : Node
    {
        enum Transition { Immediate, Fade }

        public static MusicPlayer Instance { get; private set; }
        public double TrackSeconds = 60, GapSeconds = 3;

        readonly AudioStreamPlayer player = new AudioStreamPlayer { Name = "Music", Bus = "Music" };
        readonly AudioStreamPlayer combatPlayer = new AudioStreamPlayer { Name = "Combat Music", Bus = "Music" };
        double _timer = -1;
        int _picks;

        /// <summary>Host: the game starts its music player, which picks its first track.</summary>
        public static MusicPlayer Start()
        {
            var mp = Instance = new MusicPlayer { Name = "MusicPlayer" };
            mp.AddChild(mp.player);
            mp.AddChild(mp.combatPlayer);
            GameRoot.MainNode.AddChild(mp);
            mp.player.Finished += () => mp._timer = mp.GapSeconds;
            Godot.Engine.GetMainLoop().ProcessFrame += mp.Tick;
            mp.PlayNextTrack(Transition.Immediate);
            return mp;
        }

        void Tick()
        {
            if (_timer >= 0 && (_timer -= SceneTree.FrameUsec / 1e6) < 0) { _timer = -1; PlayNextTrack(Transition.Fade); }
            var w = World.Active;
            bool fighting = w != null && w.ActiveMap.GetSpawnedEntities<Agent>().Any(a => !a.IsDeadOrDowned && a.Combat.AttackTarget is Agent t
                && !t.IsDeadOrDowned && a.Faction != null && t.Faction != null && w.FactionManager.IsRelationshipHostile(a.Faction, t.Faction));
            if (fighting && !combatPlayer.Playing) StartCombatTrack();
            if (!fighting && combatPlayer.Playing) combatPlayer.Stop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void StopTimer() => _timer = -1;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void PlayNextTrack(Transition transition)
        {
            player.Stream = new AudioStream { Length = TrackSeconds, ResourceName = "native_track_" + (++_picks % 4 + 1) };
            player.Play();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void StartCombatTrack()
        {
            combatPlayer.Stream = new AudioStream { Length = TrackSeconds, ResourceName = "native_combat", Loop = true };
            combatPlayer.Play();
        }
    }
}
