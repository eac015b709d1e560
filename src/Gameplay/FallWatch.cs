using System.Collections.Generic;
using UnityEngine;

namespace ElderDragons.Gameplay
{
    /// <summary>The caught creature's fall, taken while it is falling - never afterwards, never a second time.</summary>
    public static class FallWatch
    {
        /// <summary>
        /// This set is local to this machine. The ZDO record is what survives an owner change or a
        /// reload, through Adopt.
        /// </summary>
        static readonly HashSet<Character> s_falling = new HashSet<Character>();

        /// <summary>A fall record older than this is stale and is dropped without damage.</summary>
        public const double MaxFallSeconds = 30.0;

        /// <summary>Records the altitude a released creature starts falling from, and watches it.</summary>
        public static void Start(Character c, float fromY)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return;

            var z = c.m_nview.GetZDO();
            // A start altitude of 0 is read everywhere as "no fall recorded".
            z.Set(Keys.FallFrom, fromY);
            // The stamp lets Stale drop records from a fall that was never resolved.
            z.Set(Keys.FallAt, (float)ZNet.instance.GetTimeSeconds());
            s_falling.Add(c);
        }

        /// <summary>Pick a falling creature up again once it is local.</summary>
        public static void Adopt(Character c)
        {
            var z = c.m_nview != null ? c.m_nview.GetZDO() : null;
            // Only the owner adopts, and only when a fall is recorded.
            if (z == null || !c.m_nview.IsOwner() || z.GetFloat(Keys.FallFrom, 0f) == 0f) return;

            if (Stale(z))
            {
                End(c, z);
                return;
            }
            // Destroyed Unity objects compare equal to null; they are pruned so the set does not
            // keep dead entries.
            s_falling.RemoveWhere(x => x == null);
            s_falling.Add(c);
        }

        /// <summary>
        /// For example, a record stamped at 100 s is stale at 130.1 s, because 30.1 &gt; 30.
        /// </summary>
        static bool Stale(ZDO z) => ZNet.instance.GetTimeSeconds() - z.GetFloat(Keys.FallAt, 0f) > MaxFallSeconds;

        public static bool Watching(Character c) => s_falling.Contains(c);

        public static void Step(Character c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) { s_falling.Remove(c); return; }
            // Only the owner judges the landing, and not while the creature is still carried.
            if (!c.m_nview.IsOwner() || c.GetComponent<Carried>() != null) return;

            var z = c.m_nview.GetZDO();
            var drop = z.GetFloat(Keys.FallFrom, 0f);
            if (drop == 0f) { s_falling.Remove(c); return; }

            // Landing in water ends the fall without damage.
            if (Stale(z) || c.IsSwimming() || c.InLiquid())
            {
                End(c, z);
                return;
            }
            // Starting to fly also ends the fall, as landing does.
            if (!c.IsOnGround() && !c.IsFlying()) return;   // still falling; check again next physics step
            var fell = drop - c.transform.position.y;
            // The record is cleared before the damage is dealt, so the fall is charged once even
            // if Damage fails or re-enters.
            End(c, z);

            var dmg = ElderDragons.Core.ElderRules.CreatureFallDamage(fell, c.GetMaxHealth(), Cfg.CreatureFallScale.Value);
            if (dmg > 0f)
            {
                var hit = new HitData
                {
                    m_point = c.transform.position,
                    m_dir = Vector3.down,
                    m_hitType = HitData.HitType.Fall,
                    m_damage = { m_damage = dmg },
                };
                c.Damage(hit);
                ElderDragonsPlugin.Log.LogInfo($"{c.name} fell {fell:0.0} m from the claws: {dmg:0} damage.");
            }
        }

        static void End(Character c, ZDO z)
        {
            z.Set(Keys.FallFrom, 0f);
            s_falling.Remove(c);
        }
    }
}
