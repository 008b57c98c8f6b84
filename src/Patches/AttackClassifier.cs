using System.Collections.Generic;
using ClanWars.Model;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Patches
{
    // Classifies the kind of attack behind a hit on a structure. A battering ram's blow is
    // attributed to the player operating the machine and marked with its own hit type.
    public static class AttackClassifier
    {
        // Outside the range of the game's own hit types.
        public const HitData.HitType BatteringRamHit = (HitData.HitType)200;

        // Each machine's aoe is recorded when the machine wakes, so its source is read back from
        // here rather than off the hit.
        private static readonly Dictionary<int, System.WeakReference<SiegeMachine>> RamAoes
            = new Dictionary<int, System.WeakReference<SiegeMachine>>();

        // The operator of the ram whose hit is in progress, stacked per thread.
        [System.ThreadStatic] private static Stack<Player> _ramOperators;

        /// <summary>
        /// Keyed by the aoe's instance id so RamFor can find the machine from the aoe alone. The
        /// weak reference keeps a destroyed machine from being held alive by the registry.
        /// </summary>
        public static void RegisterRam(SiegeMachine machine)
        {
            if (machine != null && machine.m_aoe != null)
                RamAoes[machine.m_aoe.GetInstanceID()] = new System.WeakReference<SiegeMachine>(machine);
        }

        /// <summary>
        /// Drops every registered ram, so RamFor falls back to searching the parents.
        /// </summary>
        public static void Forget() => RamAoes.Clear();

        // Which machine an aoe is the blow of. Read off the registry rather than the aoe's hit,
        // which this mod may already have changed.
        internal static SiegeMachine RamFor(Aoe aoe)
        {
            if (aoe == null) return null;
            if (RamAoes.TryGetValue(aoe.gameObject.GetInstanceID(), out System.WeakReference<SiegeMachine> weak)
                && weak.TryGetTarget(out SiegeMachine machine)
                && machine != null)
                return machine;
            // An aoe that was not registered may still sit under a machine.
            return aoe.GetComponentInParent<SiegeMachine>();
        }

        /// <summary>
        /// Pushes one entry for every call, even when no operator is found or the machine is null.
        /// LeaveRam pops that entry, so enter and leave must always come in pairs.
        /// </summary>
        internal static void EnterRam(SiegeMachine machine)
        {
            Player operatorPlayer = null;
            if (machine != null && machine.m_wagon != null)
            {
                // The first player attached to the wagon counts as the operator; a ram with nobody
                // attached pushes null.
                foreach (Player p in Player.GetAllPlayers())
                    if (p != null && machine.m_wagon.IsAttached(p)) { operatorPlayer = p; break; }
            }
            if (_ramOperators == null) _ramOperators = new Stack<Player>();
            _ramOperators.Push(operatorPlayer);
        }

        internal static void LeaveRam()
        {
            // Guarded so that a stray leave on an empty stack does nothing instead of throwing.
            if (InRamHit) _ramOperators.Pop();
        }

        public static bool InRamHit => _ramOperators != null && _ramOperators.Count > 0;
        internal static Player RamOperator => InRamHit ? _ramOperators.Peek() : null;

        /// <summary>
        /// Machine hit types are checked first, then fire, then the war hammer, so a fire blow from
        /// a hammer counts as a fire arrow.
        /// </summary>
        public static AttackKind Of(HitData hit, Player player, SyncConfig rules)
        {
            bool handWeapon = IsHandWeaponSkill(hit.m_skill);

            // A hand-weapon skill overrides the machine hit type, so a melee swing carrying the
            // ram or catapult type is treated as a normal blow.
            if (hit.m_hitType == BatteringRamHit && !handWeapon) return AttackKind.BatteringRam;
            if (hit.m_hitType == HitData.HitType.Catapult && !handWeapon) return AttackKind.Catapult;

            if (IsFire(hit)) return AttackKind.FireArrow;
            if (IsWarHammer(player, hit, rules)) return AttackKind.WarHammer;
            return AttackKind.Normal;
        }

        // A melee swing can share a machine's hit type, so only the skill separates them.
        private static bool IsHandWeaponSkill(Skills.SkillType skill)
        {
            switch (skill)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Unarmed:
                case Skills.SkillType.Pickaxes:
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsFire(HitData hit)
        {
            return hit.m_hitType == HitData.HitType.CinderFire
                || hit.m_hitType == HitData.HitType.Burning
                || IsFireArrow(hit);
        }

        // Fire damage from a bow or crossbow, never an environmental burn.
        public static bool IsFireArrow(HitData hit)
        {
            return hit != null
                && hit.m_hitType != HitData.HitType.CinderFire
                && hit.m_hitType != HitData.HitType.Burning
                && hit.m_damage.m_fire > 0f
                && (hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows);
        }

        private static bool IsWarHammer(Player player, HitData hit, SyncConfig rules)
        {
            // A hit with no player attacker can never be a war hammer.
            if (player == null) return false;

            string prefab;
            ItemDrop.ItemData.SharedData shared = RightHandItem(player, out prefab);
            // A listed prefab counts as a war hammer even when its item data cannot be read.
            if (MaterialClassifier.Listed(rules.warHammerPrefabs, prefab)) return true;
            if (shared == null) return false;

            // Otherwise it must be a two-handed club, and the hit itself must also use the Clubs
            // skill.
            return shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                && shared.m_skillType == Skills.SkillType.Clubs
                && hit.m_skill == Skills.SkillType.Clubs;
        }

        // The name is the weapon's drop prefab; remote players are read off their synced right item.
        private static ItemDrop.ItemData.SharedData RightHandItem(Player player, out string prefab)
        {
            prefab = null;
            try
            {
                // Only the local player's equipped item can be read directly; anyone else is read
                // from the network object's synced right-item hash.
                if (player == Player.m_localPlayer)
                {
                    var item = player.GetCurrentWeapon();
                    if (item == null) return null;
                    prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                    return item.m_shared;
                }

                ZNetView view = Compat.GetNView(player);
                if (view == null || !view.IsValid() || ObjectDB.instance == null) return null;
                int hash = view.GetZDO().GetInt(ZDOVars.s_rightItem, 0);
                // A hash of zero means nothing is held in the right hand.
                if (hash == 0) return null;
                GameObject prefabObj = ObjectDB.instance.GetItemPrefab(hash);
                ItemDrop drop = prefabObj != null ? prefabObj.GetComponent<ItemDrop>() : null;
                if (drop == null) return null;
                prefab = prefabObj.name;
                return drop.m_itemData.m_shared;
            }
            catch { return null; }
        }
    }
}
