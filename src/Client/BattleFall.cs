/*
 * Holds a player's food list, guardian power and power cooldown across a death, and sets the
 * character's dead flag, all through references to private game fields. Keep copies the values
 * before the death clears them. Restore writes them back onto the player afterwards, and Forget
 * drops the copy. Living and Dead only set the flag and share no state with the copy. If a field
 * is not found, its reference stays null and every method skips that field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Client
{
    // A fighter's meals and guardian power, held over a fall.
    internal sealed class BattleFall
    {
        /// <summary>
        /// Builds a read-write reference to a private field by name; on failure it logs and returns
        /// null, so every caller checks the reference before use.
        /// </summary>
        static AccessTools.FieldRef<T, F> Ref<T, F>(string field) where T : class
        {
            try { return AccessTools.FieldRefAccess<T, F>(field); }
            catch (Exception e)
            {
                Log.Warn($"Battle falls: {typeof(T).Name}.{field} was not found in this Valheim version ({e.Message}).");
                return null;
            }
        }

        static readonly AccessTools.FieldRef<Player, List<Player.Food>> FoodsF = Ref<Player, List<Player.Food>>("m_foods");
        static readonly AccessTools.FieldRef<Player, string> PowerF = Ref<Player, string>("m_guardianPower");
        static readonly AccessTools.FieldRef<Player, float> PowerCooldownF = Ref<Player, float>("m_guardianPowerCooldown");
        static readonly AccessTools.FieldRef<Character, bool> DeadF = Ref<Character, bool>("m_isDead");

        List<Player.Food> _keptFood;
        string _keptPower;
        float _keptPowerCooldown;

        // The fall, read before its dying strips them.
        public void Keep(Player player)
        {
            if (player == null) return;
            try
            {
                var foods = FoodsF != null ? FoodsF(player) : null;
                // The list is copied so that the game clearing its own list later leaves this one
                // intact; if anything here throws, Forget drops whatever was half taken.
                _keptFood = foods != null ? new List<Player.Food>(foods) : null;
                _keptPower = PowerF != null ? PowerF(player) : null;
                _keptPowerCooldown = PowerCooldownF != null ? PowerCooldownF(player) : 0f;
            }
            catch (Exception e) { Log.Warn("A fighter's meals could not be held over their fall: " + e.Message); Forget(); }
        }

        // Gives back the meals and the power the fall took.
        public void Restore(Player player)
        {
            // Nothing is restored without a kept list, so after a failed Keep, a failed Restore or
            // a Forget this returns at once.
            if (player == null || _keptFood == null) return;
            try
            {
                var foods = FoodsF != null ? FoodsF(player) : null;
                // Only a shorter list is replaced, so meals eaten since the fall are not
                // overwritten: 3 kept and 0 now gives back the 3, while 3 kept and 3 now changes
                // nothing.
                if (foods != null && foods.Count < _keptFood.Count)
                {
                    foods.Clear();
                    foods.AddRange(_keptFood);
                }

                // The power and its cooldown go back only when one was kept and the player has
                // none now.
                if (!string.IsNullOrEmpty(_keptPower) && PowerF != null && string.IsNullOrEmpty(PowerF(player)))
                {
                    player.SetGuardianPower(_keptPower);
                    if (PowerCooldownF != null)
                        PowerCooldownF(player) = _keptPowerCooldown;
                }
            }
            catch (Exception e) { Log.Warn("A fighter's meals could not be given back: " + e.Message); Forget(); }
        }

        // Marks the fighter alive again.
        public static void Living(Player player)
        {
            if (player == null || DeadF == null) return;
            try { DeadF(player) = false; }
            catch (Exception e) { Log.Warn($"A fighter could not be brought back: {e.Message}"); }
        }

        // Marks the fighter dead again.
        public static void Dead(Player player)
        {
            if (player == null || DeadF == null) return;
            try { DeadF(player) = true; }
            catch (Exception e) { Log.Warn($"A fighter's death could not be given back to the game: {e.Message}"); }
        }

        /// <summary>
        /// Clears the kept meals and power; the cooldown is left as it is and is only used together
        /// with a kept power.
        /// </summary>
        public void Forget()
        {
            _keptFood = null;
            _keptPower = null;
        }
    }
}
