/*
 * Adjusts a character's combat, movement, stamina, regeneration, skill gain, carry weight and
 * incoming damage through the game's StatusEffect hooks, each gated on the carried relic key.
 * Every override calls the base hook first and then changes only the ref value or hit it was
 * given, so other effects' changes are kept. Values are fetched from RelicConfig at each call, so
 * a changed setting applies on the next hit or frame. Bonuses scale the value by one plus the
 * setting, while cost reductions subtract a fraction of the unmodified base cost.
 */
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Relics
{
    /// <summary>
    /// Applies one relic's ability to the character that carries this status effect. The
    /// ability is selected by <see cref="m_relicKey"/>. The values are read from
    /// <see cref="RelicConfig"/>. The character is the <c>m_character</c> base field.
    /// </summary>
    public class SE_Relic : StatusEffect
    {
        /// <summary>Which ability this carrier has, by relic key.</summary>
        public string m_relicKey;

        /// <summary>A live value from the configurable table.</summary>
        private static float V(string key) { return RelicConfig.Value(key); }

        /// <summary>
        /// Outgoing-damage abilities, by the hit's skill. A percentage bonus is applied
        /// with the game's own formula, ApplyModifier.
        /// </summary>
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            base.ModifyAttack(skill, ref hitData);
            // Stays zero when the hit's skill does not match the relic, so the shared
            // ApplyModifier call at the end is skipped.
            float bonus = 0f;
            switch (m_relicKey)
            {
                case "Ullr":
                    if (skill == Skills.SkillType.Bows) bonus = V("UllrBowDamageBonus");
                    break;
                case "Loki":
                    if (skill == Skills.SkillType.Knives) bonus = V("LokiKnifeDamageBonus");
                    break;
                case "Tyr":
                    if (skill == Skills.SkillType.Swords) bonus = V("TyrSwordDamageBonus");
                    break;
                // Thor's stagger bonus applies to every hit, whatever the skill, while its damage
                // bonus needs a club skill.
                case "Thor":
                    if (skill == Skills.SkillType.Clubs) bonus = V("ThorBluntDamageBonus");
                    hitData.m_staggerMultiplier *= 1f + V("ThorStaggerBonus");
                    break;
                case "Freyja":
                    if (skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic)
                        bonus = V("FreyjaMagicDamageBonus");
                    break;
                case "Heimdall":
                    if (skill == Skills.SkillType.Crossbows) bonus = V("HeimdallCrossbowDamageBonus");
                    break;
                case "Baldr":
                    if (skill == Skills.SkillType.Polearms || skill == Skills.SkillType.Spears)
                        bonus = V("BaldrSpearPolearmDamageBonus");
                    break;
                // Skadi is handled here rather than through bonus because chop and pickaxe damage
                // must stay unchanged.
                case "Skadi":
                    if (skill == Skills.SkillType.Axes)
                    {
                        // Chop and pickaxe are saved before scaling and written back afterwards,
                        // so the bonus affects combat damage but not trees or rocks.
                        float chop = hitData.m_damage.m_chop, pick = hitData.m_damage.m_pickaxe;
                        hitData.ApplyModifier(1f + V("SkadiAxeDamageBonus"));
                        hitData.m_damage.m_chop = chop; hitData.m_damage.m_pickaxe = pick;
                    }
                    break;
            }
            // With a bonus of 0.2 the hit is scaled by ApplyModifier(1.2).
            if (bonus != 0f) hitData.ApplyModifier(1f + bonus);
        }

        /// <summary>Movement abilities.</summary>
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            base.ModifySpeed(baseSpeed, ref speed, character, dir);
            var h = character as Humanoid;
            if (h == null) return;
            // Only one branch can match, since one instance has one key; Ullr needs light armour,
            // while Loki accepts anything but heavy armour.
            if (m_relicKey == "Ullr" && RelicClassifiers.ArmorOf(h) == ArmorClass.Light)
                speed += baseSpeed * V("UllrLightArmorMovementBonus");
            else if (m_relicKey == "Loki" && RelicClassifiers.ArmorOf(h) != ArmorClass.Heavy)
                speed += baseSpeed * V("LokiMovementBonus");
            else if (m_relicKey == "Aegir" && h.IsSwimming())
                speed += baseSpeed * V("AegirSwimSpeedBonus");
            else if (m_relicKey == "Skadi")
            {
                // The biome is looked up from the character's position on each call, so the bonus
                // turns on and off as the character crosses biomes.
                var biome = Heightmap.FindBiome(h.transform.position);
                if (biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth)
                    speed += baseSpeed * V("SkadiColdMovementBonus");
            }
        }

        /// <summary>Stamina recovery.</summary>
        public override void ModifyStaminaRegen(ref float staminaRegen)
        {
            base.ModifyStaminaRegen(ref staminaRegen);
            if (m_relicKey == "Heimdall")
                staminaRegen *= 1f + V("HeimdallStaminaRegenBonus");
        }

        /// <summary>Health recovery.</summary>
        public override void ModifyHealthRegen(ref float regenMultiplier)
        {
            base.ModifyHealthRegen(ref regenMultiplier);
            if (m_relicKey == "Idunn")
                regenMultiplier *= 1f + V("IdunnHealthRegenBonus");
        }

        /// <summary>Swimming cost.</summary>
        public override void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            base.ModifySwimStaminaUsage(baseStaminaUse, ref staminaUse);
            // The subtraction uses the base cost, not the already modified one: a base of 10 and a
            // reduction of 0.25 take 2.5 off.
            if (m_relicKey == "Aegir")
                staminaUse -= baseStaminaUse * V("AegirSwimStaminaReduction");
        }

        /// <summary>Skill leveling.</summary>
        public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
        {
            base.ModifyRaiseSkill(skill, ref value);
            // Scales the skill gain itself: a gain of 1 with a bonus of 0.5 becomes 1.5.
            if (m_relicKey == "Mimir")
                value *= 1f + V("MimirSkillGainBonus");
        }

        /// <summary>Carry weight.</summary>
        public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
        {
            base.ModifyMaxCarryWeight(baseLimit, ref limit);
            // Adds a fraction of the base limit: a base of 300 with 0.1 gives 30 more.
            if (m_relicKey == "Mimir")
                limit += baseLimit * V("MimirCarryWeightBonus");
        }

        /// <summary>Running cost.</summary>
        public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
        {
            base.ModifyRunStaminaDrain(baseDrain, ref drain, dir);
            if (m_relicKey == "Mimir")
                drain -= baseDrain * V("MimirRunStaminaReduction");
        }

        /// <summary>Sneaking cost.</summary>
        public override void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            base.ModifySneakStaminaUsage(baseStaminaUse, ref staminaUse);
            if (m_relicKey == "Loki")
                staminaUse -= baseStaminaUse * V("LokiSneakStaminaReduction");
        }

        /// <summary>Blocking cost.</summary>
        public override void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            base.ModifyBlockStaminaUsage(baseStaminaUse, ref staminaUse);
            if (m_relicKey == "Tyr")
                staminaUse -= baseStaminaUse * V("TyrBlockStaminaReduction");
        }

        /// <summary>
        /// Attack cost, reduced by a fraction of the base cost when the current weapon's
        /// skill matches the relic.
        /// </summary>
        public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            base.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse);
            // Returns early for other relics, so the weapon lookup below runs only for Jord and
            // Baldr.
            if (m_relicKey != "Jord" && m_relicKey != "Baldr") return;
            // A carrier that is not a Humanoid, or holds no weapon data, gets no reduction.
            var weapon = (m_character as Humanoid)?.GetCurrentWeapon();
            if (weapon?.m_shared == null) return;
            var skill = weapon.m_shared.m_skillType;
            if (m_relicKey == "Jord" && skill == Skills.SkillType.Pickaxes)
                staminaUse -= baseStaminaUse * V("JordMiningStaminaReduction");
            else if (m_relicKey == "Baldr" &&
                     (skill == Skills.SkillType.Polearms || skill == Skills.SkillType.Spears))
                staminaUse -= baseStaminaUse * V("BaldrSpearPolearmStaminaReduction");
        }

        /// <summary>Home item use cost, reduced while a cultivator is held.</summary>
        public override void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            base.ModifyHomeItemStaminaUsage(baseStaminaUse, ref staminaUse);
            if (m_relicKey != "Gefjon") return;
            // The item in the right hand decides this, so the reduction stops as soon as the
            // cultivator is put away.
            if (RelicClassifiers.IsCultivator(RelicClassifiers.RightItem(m_character as Humanoid)))
                staminaUse -= baseStaminaUse * V("GefjonFarmingStaminaReduction");
        }

        /// <summary>Eitr recovery.</summary>
        public override void ModifyEitrRegen(ref float eitrRegen)
        {
            base.ModifyEitrRegen(ref eitrRegen);
            if (m_relicKey == "Freyja")
                eitrRegen *= 1f + V("FreyjaEitrRegenBonus");
        }

        /// <summary>Defensive abilities: the listed damage types are reduced here.</summary>
        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            // Damage is reduced on the hit object itself, so the reduction applies only if this
            // runs before the game applies the damage.
            if (hit == null) return;
            switch (m_relicKey)
            {
                case "Thor":
                    var wearer = m_character as Humanoid;
                    // Thor's resistance needs heavy armour; without it the method returns and the
                    // hit is unchanged.
                    if (wearer == null || RelicClassifiers.ArmorOf(wearer) != ArmorClass.Heavy) return;
                    // The setting is clamped to 0..1, so a value above 1 removes all of the damage
                    // instead of making it negative; with 0.3, a blunt hit of 100 becomes 70.
                    float reduction = 1f - Mathf.Clamp01(V("ThorHeavyArmorPhysicalResistance"));
                    hit.m_damage.m_blunt *= reduction;
                    hit.m_damage.m_slash *= reduction;
                    hit.m_damage.m_pierce *= reduction;
                    break;
                case "Baldr":
                    // Baldr and Skadi need no armour check; each scales a single elemental damage
                    // type by the same clamped formula.
                    hit.m_damage.m_fire *= 1f - Mathf.Clamp01(V("BaldrFireResistance"));
                    break;
                case "Skadi":
                    hit.m_damage.m_frost *= 1f - Mathf.Clamp01(V("SkadiFrostResistance"));
                    break;
            }
        }
    }
}
