using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace ReactiveScore;

/// <summary>
/// Violence read from the live map. An agent counts as a combatant when it is
/// **engaged** (its combat or task target is a living agent of a hostile faction)
/// or **ordered** (it is TaskCombatIdle while some faction on the map is hostile
/// to it). Any combatant drives the axis to 1, none to 0.
/// </summary>
public sealed class ViolenceSource : IMoodSource
{
    /// <summary>
    /// Test override so the axis can be driven without fighting.
    /// Null = read the world.
    /// </summary>
    public double? Force;

    public MoodAxis Axis { get { return MoodAxis.Violence; } }

    /// <summary>Combatants counted by the last read of the world.</summary>
    public int LastCombatants { get; private set; }

    public bool TryRead(out double target)
    {
        if (Force.HasValue) { target = Force.Value; return true; }
        target = 0;
        try
        {
            World w = World.Active;
            Map map = w?.ActiveMap;
            if (map == null) return false;
            // Dead, downed and factionless agents can neither fight nor be hostile, so they are
            // dropped before both checks.
            List<Agent> live = map.GetSpawnedEntities<Agent>().Where(a => a != null && !a.IsDeadOrDowned && a.Faction != null).ToList();
            // Distinct factions on the map, built once so the ordered check does not rescan every
            // agent.
            HashSet<FactionDec> factions = new HashSet<FactionDec>(live.Select(a => a.Faction));
            int n = 0;
            foreach (Agent agent in live)
            {
                // The combat target wins; the task target is the fallback when the agent has no
                // combat target.
                Entity tgt = agent.Combat?.AttackTarget ?? agent.ActiveTask?.AttackTarget;  // engaged
                // A target of the agent's own faction, or a dead or downed one, does not make the
                // attacker a combatant.
                if (tgt is Agent t && !t.IsDeadOrDowned && t.Faction != null && t.Faction != agent.Faction && w.FactionManager.IsRelationshipHostile(agent.Faction, t.Faction)) { n++; continue; }
                // Idling in combat stance counts only while some other faction on the map is
                // hostile; the break keeps each agent counted once.
                if (agent.ActiveTask is TaskCombatIdle)                                  // ordered
                {
                    foreach (FactionDec f in factions)
                        if (f != agent.Faction && w.FactionManager.IsRelationshipHostile(agent.Faction, f)) { n++; break; }
                }
            }
            LastCombatants = n;
            // The axis is binary: one combatant or fifty both read as 1.
            target = n > 0 ? 1.0 : 0.0;
            return true;
        }
        catch (Exception e) { Log.Error("violence source", e); return false; }
    }
}
