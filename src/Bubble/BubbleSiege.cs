/*
 * Holds per-creature siege state so that creatures whose target has slipped into a bubble stand
 * off outside its shell and hit it. Watch records when the target was last outside a bubble; a
 * siege starts only if the target entered one within ChaseMemory seconds, and then nearby allies
 * are recruited. While a State has a Bubble, Run drives the creature each tick: it moves to the
 * stand-off ring, aims at the shell, starts attacks and lands delayed melee hits. The siege ends
 * through GiveUp when its timer, the target or the bubble runs out. All state lives in one static
 * dictionary keyed by MonsterAI and is pruned every SweepInterval seconds.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace HomeBubble.Bubble
{
    /// <summary>
    /// Creatures whose target sits inside a bubble stand off outside it and hammer the shell.
    /// Only the owner of the creature's ZNetView runs the siege.
    /// </summary>
    internal static class BubbleSiege
    {
        /// <summary>
        /// Mutable siege record for one creature; a non-null Bubble is what marks the creature as
        /// besieging.
        /// </summary>
        private sealed class State
        {
            public Character Target;
            public HomeBubbleZone Bubble;
            public float Until;
            /// <summary>
            /// Time the target was last seen outside any bubble; negative infinity means never, so
            /// the ChaseMemory window can't be met.
            /// </summary>
            public float OutsideAt = float.NegativeInfinity;
            public float StandOff;
            /// <summary>
            /// Time a pending melee hit lands on the shell; a negative value means no hit is
            /// pending.
            /// </summary>
            public float HitAt = -1f;
            public float HitDamage;
            public Vector3 HitPoint;
        }

        /// <summary>
        /// Entries are added by PrimeChase, Watch and Recruit, and removed by Watch or by Sweep
        /// once the creature is destroyed.
        /// </summary>
        private static readonly Dictionary<MonsterAI, State> States = new Dictionary<MonsterAI, State>();
        /// <summary>
        /// Scratch list reused by Sweep, because keys can't be removed from States while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<MonsterAI> Dead = new List<MonsterAI>();
        /// <summary>
        /// Seconds after the target was last outside a bubble during which a siege may still start.
        /// </summary>
        private const float ChaseMemory = 5f;
        /// <summary>
        /// Farthest the starting creature may be from the shell, measured flat, for a siege to
        /// begin.
        /// </summary>
        private const float MaxStartDistance = 30f;
        private const float JoinRange = 20f;
        private const float MaxTargetDistance = 80f;
        /// <summary>
        /// Slack beyond StandOff before the creature walks back toward its stand-off ring.
        /// </summary>
        private const float StandTolerance = 0.5f;
        private const float MeleeHitDelay = 0.5f;
        private const float SweepInterval = 10f;
        private const float MinAttackAngle = 10f;
        private static float _nextSweep;

        /// <summary>Treats the target as having been outside a bubble until a few seconds from now, so a chase can turn into a siege.</summary>
        public static void PrimeChase(MonsterAI ai, Character target)
        {
            // Because OutsideAt lies in the future, the check in Watch (now minus OutsideAt
            // greater than 5) stays false for 10 seconds rather than 5. For example, priming at t
            // = 100 lets a siege start up to t = 110.
            States[ai] = new State { Target = target, OutsideAt = Time.time + ChaseMemory };
        }

        public static bool IsBesieging(MonsterAI ai)
        {
            return States.TryGetValue(ai, out var state) && state.Bubble != null;
        }

        /// <summary>
        /// Starts a siege when an alerted creature's target has just slipped into a bubble close by, and recruits
        /// nearby alerted creatures of the same faction.
        /// </summary>
        public static bool Watch(MonsterAI ai, Character character)
        {
            // Sweep is throttled, so calling it on every Watch costs little.
            Sweep();
            Character target = ai.m_targetCreature;
            if (!BubbleConfig.AttackBubble.Value || target == null || character.IsFlying()
                || !(character is Humanoid humanoid))
            {
                // Removing the entry also drops any chase memory, so a later siege has to see the
                // target outside again.
                States.Remove(ai);
                return false;
            }

            if (!States.TryGetValue(ai, out var state))
            {
                state = new State();
                States[ai] = state;
            }

            // A new target resets the chase memory, so seeing an earlier target outside doesn't
            // count for it.
            if (state.Target != target)
            {
                state.Target = target;
                state.OutsideAt = float.NegativeInfinity;
            }

            // Checks where the target stands, not the creature, to decide whether it is inside a
            // bubble.
            HomeBubbleZone bubble = HomeBubbleZone.FindBubbleInside(target.transform.position);
            if (bubble == null)
            {
                // The target is still outside, so OutsideAt is refreshed each call and the chase
                // window keeps sliding.
                state.OutsideAt = Time.time;
                return false;
            }

            // Positive when the creature is outside the shell. For example, 38 m from the centre
            // of a 10 m bubble gives 28, which is within the 30 m limit.
            float depth = Utils.DistanceXZ(character.transform.position, bubble.Centre) - bubble.Radius;
            // Begin runs last because it commits the siege; it also fails when the creature has no
            // usable enemy weapon.
            if (Time.time - state.OutsideAt > ChaseMemory || !ai.IsAlerted() || depth > MaxStartDistance
                || !Begin(ai, humanoid, state, bubble))
            {
                return false;
            }

            // Allies are recruited only by the creature that started the siege in Watch, never by
            // recruits.
            Recruit(ai, character, target, bubble);
            return true;
        }

        public static void OnDamaged(MonsterAI ai, Character attacker)
        {
            // Only player hits extend the siege, and only while one is running; each such hit
            // gives the full SiegeSeconds again.
            if (attacker != null && attacker.IsPlayer() && States.TryGetValue(ai, out var state) && state.Bubble != null)
            {
                state.Until = Time.time + BubbleConfig.SiegeSeconds.Value;
            }
        }

        private static bool Begin(MonsterAI ai, Humanoid humanoid, State state, HomeBubbleZone bubble)
        {
            // Without a weapon that can reach, there is no stand-off distance, so the state is
            // left without a Bubble.
            if (!TryGetStandOff(ai, humanoid, out float standOff))
            {
                return false;
            }

            state.Bubble = bubble;
            state.Until = Time.time + BubbleConfig.SiegeSeconds.Value;
            state.StandOff = standOff;
            // Clears any pending hit left from an earlier siege so it can't land on the new
            // bubble.
            state.HitAt = -1f;
            HomeBubblePlugin.Log.LogInfo($"{humanoid.m_name} attacks the bubble, standing "
                + standOff.ToString("0.0", CultureInfo.InvariantCulture) + " m out");
            return true;
        }

        /// <summary>
        /// Alerted, owned creatures of the starter's faction within 20 m that see the target as an enemy join the siege.
        /// </summary>
        private static void Recruit(MonsterAI starter, Character starterCharacter, Character target, HomeBubbleZone bubble)
        {
            Vector3 starterPosition = starterCharacter.transform.position;
            // Scans every AI instance; only creatures this client owns qualify, matching the
            // ownership check in Run.
            foreach (BaseAI candidate in BaseAI.BaseAIInstances)
            {
                if (!(candidate is MonsterAI ai) || ai == starter || IsBesieging(ai) || !ai.IsAlerted()
                    || ai.m_nview == null || !ai.m_nview.IsValid() || !ai.m_nview.IsOwner())
                {
                    continue;
                }

                if (ai.m_character is not Humanoid humanoid || humanoid.IsDead() || humanoid.IsTamed()
                    || humanoid.IsFlying() || humanoid.GetFaction() != starterCharacter.GetFaction()
                    || !ai.IsEnemy(target))
                {
                    continue;
                }

                // Uses full 3D distance from the starter, unlike the flat distance Watch uses to
                // the shell.
                float distance = Vector3.Distance(starterPosition, humanoid.transform.position);
                if (distance > JoinRange)
                {
                    continue;
                }

                if (!States.TryGetValue(ai, out var state))
                {
                    state = new State();
                    States[ai] = state;
                }

                // Target is set even when Begin fails, leaving a state without a Bubble that
                // IsBesieging reports as false.
                state.Target = target;
                if (Begin(ai, humanoid, state, bubble))
                {
                    // Only successful recruits have their AI target redirected to the besieged
                    // character.
                    ai.m_targetCreature = target;
                    ai.m_targetStatic = null;
                }
            }
        }

        /// <summary>
        /// Runs the bubble ticks we skip for them. Returns false when this creature is not, or stopped being, a siege.
        /// </summary>
        public static bool Run(MonsterAI ai, float dt)
        {
            if (!States.TryGetValue(ai, out var state) || state.Bubble == null)
            {
                return false;
            }

            Character character = ai.m_character;
            Character target = state.Target;
            // Losing ownership, validity or the config flag only clears Bubble, while the
            // conditions below also reset targeting and alertness through GiveUp.
            if (ai.m_nview == null || !ai.m_nview.IsValid() || !ai.m_nview.IsOwner() || character == null
                || !(character is Humanoid humanoid) || !BubbleConfig.AttackBubble.Value)
            {
                state.Bubble = null;
                return false;
            }

            if (character.IsDead() || target == null || target.IsDead() || state.Bubble == null
                || !state.Bubble.IsUp || Time.time >= state.Until
                || Vector3.Distance(character.transform.position, target.transform.position) > MaxTargetDistance)
            {
                GiveUp(ai, state);
                return false;
            }

            // The target may have moved into another bubble; the siege follows whichever bubble
            // now contains it.
            HomeBubbleZone bubble = HomeBubbleZone.FindBubbleInside(target.transform.position);
            if (bubble == null)
            {
                // The target left the bubble, so the siege ends quietly and OutsideAt is stamped,
                // letting Watch restart a chase within ChaseMemory.
                state.Bubble = null;
                state.OutsideAt = Time.time;
                return false;
            }

            state.Bubble = bubble;
            // Keeps the hurt timer and regeneration advancing for the creature while the siege
            // handles it.
            ai.m_timeSinceHurt += dt;
            ai.UpdateRegeneration(dt);
            ai.m_targetCreature = target;
            ai.m_targetStatic = null;
            // Zeroing this keeps the creature from losing track of a target it can't reach through
            // the shell.
            ai.m_timeSinceSensedTargetCreature = 0f;
            // The pending hit is landed before Besiege, which may schedule the next one.
            LandPendingHit(character, state);
            Besiege(ai, character, humanoid, state, dt);
            return true;
        }

        private static void Besiege(MonsterAI ai, Character character, Humanoid humanoid, State state, float dt)
        {
            HomeBubbleZone bubble = state.Bubble;
            Vector3 position = character.transform.position;
            Vector3 centre = bubble.Centre;
            float radius = bubble.Radius;
            // Flat direction from the bubble centre to the creature; within 0.1 m of the centre it
            // falls back to world forward so the ring point stays defined.
            Vector3 outward = position - centre;
            outward.y = 0f;
            outward = outward.sqrMagnitude < 0.01f ? Vector3.forward : outward.normalized;

            float toWall = Utils.DistanceXZ(position, centre) - radius;
            // Negative toWall means the creature is inside the shell, which also sends it back out
            // to the ring.
            if (toWall < 0f || toWall > state.StandOff + StandTolerance)
            {
                // For example, with radius 10 and StandOff 1.2 the creature walks to the point
                // 11.2 m from the centre along its own bearing, keeping its current height.
                Vector3 destination = centre + outward * (radius + state.StandOff);
                destination.y = position.y;
                ai.MoveTo(dt, destination, 0.25f, true);
                return;
            }

            float centreY = character.GetCenterPoint().y;
            // Aims 1 m inside the shell at the creature's centre height, so looking at it faces
            // the wall straight on.
            Vector3 aim = centre + outward * (radius - 1f);
            aim.y = centreY;
            ai.StopMoving();
            ai.LookAt(aim);

            ItemDrop.ItemData weapon = PickWeapon(ai, humanoid, toWall);
            if (weapon == null)
            {
                return;
            }

            // Every gate must pass before StartAttack is tried: not already attacking or taking
            // off, both weapon and creature cooldowns elapsed, and facing within the weapon's
            // angle (at least 10 degrees).
            if (!character.InAttack() && !ai.IsTakingOff()
                && Time.time - weapon.m_lastAttackTime > weapon.m_shared.m_aiAttackInterval
                && character.GetTimeSinceLastAttack() >= ai.m_minAttackInterval
                && ai.IsLookingAt(aim, Mathf.Max(weapon.m_shared.m_aiAttackMaxAngle, MinAttackAngle), false)
                && character.StartAttack(null, false))
            {
                ai.m_timeSinceAttacking = 0f;
                if (!IsRanged(weapon))
                {
                    // Melee swings land on the shell half a second after they start.
                    Vector3 strike = centre + outward * radius;
                    strike.y = centreY;
                    // Only one hit can be pending; a new swing overwrites the previous one. Ranged
                    // attacks record no hit here.
                    state.HitAt = Time.time + MeleeHitDelay;
                    state.HitDamage = HitDamage(character, weapon);
                    state.HitPoint = strike;
                }
            }
        }

        /// <summary>An enemy weapon that reaches the wall from here, preferring ready and prioritized ones, equipped if not drawn; or null.</summary>
        private static ItemDrop.ItemData PickWeapon(MonsterAI ai, Humanoid humanoid, float toWall)
        {
            ItemDrop.ItemData drawn = humanoid.GetCurrentWeapon();
            if (humanoid.InAttack())
            {
                return drawn; // Mid-swing; leave the item alone.
            }

            ItemDrop.ItemData ready = null;
            ItemDrop.ItemData fallback = null;
            foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
            {
                // The range window is tested against the flat distance to the wall, not to the
                // target.
                if (!IsEnemyAttack(ai, item) || toWall < item.m_shared.m_aiAttackRangeMin || toWall > item.m_shared.m_aiAttackRange)
                {
                    continue;
                }

                // The first weapon in range is kept as a fallback even when it is still on
                // cooldown.
                fallback ??= item;
                // A ready weapon replaces the earlier choice only when it is prioritized and that
                // one isn't, so among equals the first ready item wins.
                if (Time.time - item.m_lastAttackTime > item.m_shared.m_aiAttackInterval
                    && (ready == null || (item.m_shared.m_aiPrioritized && !ready.m_shared.m_aiPrioritized)))
                {
                    ready = item;
                }
            }

            // With no ready weapon, the drawn one is kept if it is an enemy attack, without the
            // range test, and otherwise the first in-range weapon is used.
            ready ??= drawn != null && IsEnemyAttack(ai, drawn) ? drawn : fallback;
            if (ready != null && ready != drawn)
            {
                humanoid.EquipItem(ready);
            }

            return ready;
        }

        /// <summary>Stand just inside the shortest enemy-capable AI-usable melee weapon's range; if only ranged weapons exist, about 60 % of one shot away.</summary>
        private static bool TryGetStandOff(MonsterAI ai, Humanoid humanoid, out float standOff)
        {
            float melee = float.MaxValue;
            float ranged = float.MaxValue;
            foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
            {
                if (!IsEnemyAttack(ai, item))
                {
                    continue;
                }

                if (IsRanged(item))
                {
                    ranged = Mathf.Min(ranged, item.m_shared.m_aiAttackRange);
                }
                else
                {
                    melee = Mathf.Min(melee, item.m_shared.m_aiAttackRange);
                }
            }

            // For example, a shortest melee range of 2 gives 2 × 0.6 − 0.2 = 1.0, within [0.2,
            // 1.5]. With only a 30 m ranged weapon it gives 18, clamped to [4, 20].
            standOff = melee < float.MaxValue
                ? Mathf.Clamp(melee * 0.6f - 0.2f, 0.2f, melee - 0.5f)
                : Mathf.Clamp(ranged * 0.6f, 4f, 20f);
            // Fails only when the creature has no enemy-capable weapon at all.
            return melee < float.MaxValue || ranged < float.MaxValue;
        }

        /// <summary>The weapon's total damage scaled by the creature's level and the enemy damage rate.</summary>
        private static float HitDamage(Character character, ItemDrop.ItemData weapon)
        {
            // Level 1 gives 1.0 and each further level adds 0.5. For example, a level 3 creature
            // whose weapon totals 20 deals 20 × 2 × rate, which is 40 at a rate of 1.
            float difficulty = 1f + Mathf.Max(0, character.GetLevel() - 1) * 0.5f;
            return weapon.GetDamage().GetTotalDamage() * difficulty * Game.m_enemyDamageRate;
        }

        private static bool IsEnemyAttack(MonsterAI ai, ItemDrop.ItemData item)
        {
            // A weapon the AI aims at enemies and is currently allowed to use; both PickWeapon and
            // TryGetStandOff filter on this.
            return item.IsWeapon() && item.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy && ai.CanUseAttack(item);
        }

        private static bool IsRanged(ItemDrop.ItemData item)
        {
            // Only projectile attacks count as ranged; everything else is treated as melee.
            return item.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile;
        }

        private static void LandPendingHit(Character character, State state)
        {
            // Runs each tick from Run and fires once, when the half-second delay has passed.
            if (state.HitAt < 0f || Time.time < state.HitAt)
            {
                return;
            }

            state.HitAt = -1f;
            // The hit is dropped, not deferred, if the creature died before it landed.
            if (!character.IsDead())
            {
                state.Bubble.TakeHit(state.HitPoint, state.HitDamage);
            }
        }

        private static void GiveUp(MonsterAI ai, State state)
        {
            HomeBubblePlugin.Log.LogInfo($"{ai.m_character.m_name} stops attacking the bubble");
            state.Bubble = null;
            state.Target = null;
            state.OutsideAt = float.NegativeInfinity;
            state.HitAt = -1f;
            // Dropping alertness and both targets makes the creature stop the chase altogether,
            // not just the siege.
            ai.SetAlerted(false);
            ai.m_targetCreature = null;
            ai.m_targetStatic = null;
        }

        private static void Sweep()
        {
            if (Time.time < _nextSweep)
            {
                return;
            }

            _nextSweep = Time.time + SweepInterval;
            foreach (MonsterAI key in States.Keys)
            {
                // Destroyed Unity objects compare equal to null through Unity's overloaded
                // equality, so this finds creatures that no longer exist.
                if (key == null)
                {
                    Dead.Add(key);
                }
            }
            foreach (MonsterAI key in Dead)
            {
                States.Remove(key);
            }

            // Cleared after use so the shared list is empty at the next sweep.
            Dead.Clear();
        }
    }
}
