using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using ClanWars.Net;
using ClanWars.Relics;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Client
{
    /// <summary>
    /// The survival kit: what the local character carries.
    /// </summary>
    public static class CharacterReport
    {
        // Changes arrive in flurries. Gather them for a moment, then send one report.
        const float Delay = 2f;

        /// <summary>
        /// This is the inventory whose m_onChanged currently carries our handler. It has to be
        /// unhooked before it is replaced, or the old one keeps firing.
        /// </summary>
        static Inventory _watched;
        static string _power;
        static float _sendAt = -1f;

        static readonly FieldInfo PlayerDataF = AccessTools.Field(typeof(PlayerProfile), "m_playerData");

        /// <summary>
        /// The whole character, boiled down to what survives.
        /// </summary>
        public static List<string> Of(Player p)
        {
            // Each line is prefixed by kind: i: for an item stack, t: for a trinket, g: for the
            // guardian power, s: for a skill and x: for a read failure.
            List<string> lines = new List<string>();
            if (p == null) return lines;
            AddItems(lines, p.GetInventory());
            string ability = p.GetGuardianPowerName();
            if (!string.IsNullOrEmpty(ability)) lines.Add("g:" + ability);
            foreach (Skills.Skill s in p.GetSkills().GetSkillList())
            {
                if (s != null && s.m_info != null && s.m_level > 0f) lines.Add(Skill(s.m_info.m_skill, s.m_level));
            }
            return lines;
        }

        /// <summary>
        /// The same report off a character's file, for one who is not online.
        /// </summary>
        /// <remarks>
        /// Each field is read only when the file is new enough to hold it. If the inventory
        /// cannot be read, the report says the file was unreadable; if what follows it cannot
        /// be read, the items stay and the skills are marked unread.
        /// </remarks>
        public static List<string> Of(PlayerProfile profile)
        {
            List<string> lines = new List<string>();
            // A missing or empty profile blob gives an empty report, not an x: line.
            byte[] bytes = profile != null ? PlayerDataF?.GetValue(profile) as byte[] : null;
            if (bytes == null || bytes.Length == 0) return lines;

            int version;
            ZPackage pkg;
            try
            {
                pkg = new ZPackage(bytes);
                version = pkg.ReadInt();
                // These reads have no use of their own. They step past the fixed fields that come
                // before the power and the inventory, each according to the file version that
                // added it. Their order must match the file exactly, or every later read is
                // misaligned.
                if (version >= 7) pkg.ReadSingle();
                pkg.ReadSingle();
                if (version >= 10) pkg.ReadSingle();
                if (version >= 8 && version < 28) pkg.ReadBool();
                if (version >= 20) pkg.ReadSingle();

                string power = version >= 23 ? pkg.ReadString() : "";

                if (version >= 24) pkg.ReadSingle();
                if (version == 2) pkg.ReadZDOID();

                // This scratch inventory is 8 by 32, so it can hold whatever the saved inventory
                // lists.
                Inventory inv = new Inventory("clanwars_check", null, 8, 32);
                inv.Load(pkg);
                AddItems(lines, inv);

                // The power is added after the items so that the line order matches the live
                // report.
                if (!string.IsNullOrEmpty(power)) lines.Add("g:" + power);
            }
            catch (Exception ex)
            {
                Log.Warn(I18n.LocalizationRuntime.Diagnostic("diagnostic.character.read_failed", new Dictionary<string, string> { ["detail"] = ex.Message }));
                // Partial item lines are dropped, so the server never sees half an inventory
                // reported as whole.
                lines.Clear();
                lines.Add("x:unreadable");
                return lines;
            }

            // After the inventory a failed read costs only the skills: they are swept and
            // marked unread below rather than recorded. No skills is a false picture; unread is not.
            try
            {
                // Everything up to the skill block is read only to move the cursor forward. The
                // version checks must stay in this order.
                Strings(pkg);
                int n = pkg.ReadInt();
                for (int i = 0; i < n; i++)
                {
                    pkg.ReadString();
                    if (version >= 15) pkg.ReadInt();
                }
                Strings(pkg);
                // This is a non-short-circuit or. It is a plain bool test with no side effects, so
                // it reads as version < 19 || version >= 21.
                if (version < 19 | version >= 21) Strings(pkg);
                if (version >= 6) Strings(pkg);
                if (version >= 9) Strings(pkg);
                if (version >= 33 || version == 31) Strings(pkg);
                else if (version >= 18)
                {
                    n = pkg.ReadInt();
                    for (int i = 0; i < n; i++) pkg.ReadInt();
                }
                if (version >= 22)
                {
                    n = pkg.ReadInt();
                    for (int i = 0; i < n; i++) { pkg.ReadString(); pkg.ReadString(); }
                }
                if (version >= 4) { pkg.ReadString(); pkg.ReadString(); }
                if (version >= 5) { pkg.ReadVector3(); pkg.ReadVector3(); }
                if (version >= 11) pkg.ReadInt();
                if (version >= 12)
                {
                    n = pkg.ReadInt();
                    for (int i = 0; i < n; i++)
                    {
                        pkg.ReadString();
                        if (version >= 14) { pkg.ReadSingle(); if (version < 25 && version >= 16) pkg.ReadSingle(); }
                        else { for (int k = 0; k < 6; k++) pkg.ReadSingle(); if (version >= 13) pkg.ReadSingle(); }
                    }
                }
                if (version >= 17)
                {
                    // Entries in the skills block carry an extra float only from its own inner
                    // version 2 onward.
                    int skillFileVersion = pkg.ReadInt();
                    n = pkg.ReadInt();
                    for (int i = 0; i < n; i++)
                    {
                        int type = pkg.ReadInt();
                        float level = pkg.ReadSingle();
                        if (skillFileVersion >= 2) pkg.ReadSingle();
                        if (level > 0f) lines.Add(Skill((Skills.SkillType)type, level));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn(I18n.LocalizationRuntime.Diagnostic("diagnostic.character.skills_failed", new Dictionary<string, string> { ["detail"] = ex.Message }));
                // Skills read before the failure are removed, so a partial list is never reported
                // as complete.
                lines.RemoveAll(l => l.StartsWith("s:", StringComparison.Ordinal));
                lines.Add("x:noskills");
            }
            return lines;
        }

        static void Strings(ZPackage pkg)
        {
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++) pkg.ReadString();
        }

        static string Skill(Skills.SkillType type, float level)
        {
            // The invariant culture keeps the decimal point a dot whatever the local culture is.
            // For example, 12.345 becomes "12.35" and 5.0 becomes "5".
            return "s:" + type + "|" + level.ToString("0.##", CultureInfo.InvariantCulture);
        }

        static void AddItems(List<string> lines, Inventory inventory)
        {
            if (inventory == null) return;
            Dictionary<string, int> stacks = new Dictionary<string, int>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null) continue;
                // Relic items are left out of the report entirely.
                if (RelicItems.IsAvailable && RelicItems.DefOf(item) != null) continue;

                string trinket;
                // A trinket tag is accepted only when it is 1 to 64 characters long and has no
                // '|', which would break the field split.
                if (item.m_customData != null && item.m_customData.TryGetValue("cw_trinket", out trinket)
                    && !string.IsNullOrEmpty(trinket) && trinket.Length <= 64 && trinket.IndexOf('|') < 0)
                    lines.Add("t:" + Items.PrefabNameOf(item) + "|" + trinket);

                // Stacks are summed per prefab and quality, so two stacks of 20 of the same item
                // give one line with 40. A stack of 0 or less counts as 1.
                string key = Items.PrefabNameOf(item) + "|" + item.m_quality;
                stacks.TryGetValue(key, out int have);
                stacks[key] = have + Mathf.Max(1, item.m_stack);
            }
            foreach (KeyValuePair<string, int> stack in stacks)
                lines.Add("i:" + stack.Key + "|" + stack.Value);
        }

        // Forget the watched character, so that two characters in one session share nothing.
        public static void Reset()
        {
            _sendAt = -1f;
            _power = null;
            if (_watched != null) _watched.m_onChanged -= Changed;
            _watched = null;
        }

        public static void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || !Rpc.Ready) return;

            // The inventory object changes between characters and when the game loads one. Watch
            // whichever one it is now, and report once before anything has moved into it.
            Inventory inv = p.GetInventory();
            if (!ReferenceEquals(inv, _watched))
            {
                if (_watched != null) _watched.m_onChanged -= Changed;
                _watched = inv;
                if (inv != null) inv.m_onChanged += Changed;
                // Switching inventories always schedules a report, which also covers a newly
                // loaded character.
                Changed();
            }

            // The guardian power has no message of its own; checking it each frame is free.
            string power = p.GetGuardianPowerName() ?? "";
            if (power != _power)
            {
                // The first sighting only records the power. The inventory switch above has
                // already scheduled a report.
                bool first = _power == null;
                _power = power;
                if (!first) Changed();
            }

            // -1 means nothing is pending. The delay uses real time, so a paused game still sends.
            if (_sendAt < 0f || Time.realtimeSinceStartup < _sendAt) return;
            _sendAt = -1f;
            Send(p);
        }

        /// <summary>
        /// Something about the character changed, so tell the server once, shortly.
        /// </summary>
        public static void Changed()
        {
            // The deadline is set by the first change only. Later changes within the two seconds
            // join the same report instead of pushing it back.
            if (_sendAt < 0f) _sendAt = Time.realtimeSinceStartup + Delay;
        }

        // Put the report on the wire now, without waiting out the delay.
        public static void SendNow()
        {
            Player p = Player.m_localPlayer;
            if (p == null || !Rpc.Ready) return;
            _sendAt = -1f;
            Send(p);
        }

        // One last report before the character leaves.
        public static void OnLogout()
        {
            Player p = Player.m_localPlayer;
            if (p != null && Rpc.Ready) Send(p);
        }

        static void Send(Player p)
        {
            ClanClient.Instance.Send("char", Of(p));
        }
    }

    // A skill that rises changes the report.
    [HarmonyPatch(typeof(Player), "OnSkillLevelup")]
    public static class Player_OnSkillLevelup_CharacterReport
    {
        static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) CharacterReport.Changed();
        }
    }
}
