/*
 * Builds the clan window's rules text and the small row controls it is drawn with. The rule
 * builders (raids, ravens, trade, relics, moshpit battles, renown, deeds, store, characters) each
 * turn the server's synced SyncConfig, the live clan state and the relic, deed and store settings
 * into sentences for Lines. A sentence is picked per setting, and null entries stand in for
 * settings that are off. The layout helpers (Label, Prose, Btn, Field, Swatch, Bar, Dot) place
 * each control at a row's y offset inside _content. Each control is fetched by key through Reuse
 * and then has its text, colour, listeners and size set again, so a reused control keeps nothing
 * from the row it last showed. Actions leave through Cmd, which sends a verb to ClanClient and
 * sets _dirty so the window is drawn again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Client
{
    /// <summary>
    /// The clan window: the leader builds a clan and works out what to fight, members read
    /// the same information. Information comes from the server as a state snapshot; every
    /// action goes back through a command.
    /// </summary>
    public static partial class ClanUI
    {
        // The rules data, as the server sent it. Where a value changes how the game
        // plays it comes from here and not from the stock, so a config edit that is
        // copied to every client needs no new build of the mod for the window to tell
        // the truth.
        private static List<string> RaidRules(SyncConfig r)
        {
            // With raiding off, one sentence replaces the whole list, so none of the timings or
            // damage figures below are shown.
            if (!r.raidingEnabled)
            {
                return Lines("Raiding is switched off on this server: no base or camp can be raided.");
            }
            // Each argument becomes one sentence, in this order. Conditional arguments pick their
            // wording from the config; for example, with raidCooldownSeconds at 0 the duration
            // sentence ends with "defenders receive no post-raid protection on this server"
            // instead of naming a protection time.
            return Lines(
                RaidStartRule(r),
                "No offline raids on a base: a member of the defending clan must be online within " +
                    Metres(r.defenderPresenceRadius) + " of its Ward. Allies do not count.",
                r.campRaidNeedsDefenderOnline
                    ? "A camp can be raided while somebody from its clan is on the server, wherever they are."
                    : "A camp can be raided even while nobody from its clan is on the server.",
                "One raid at a time per clan. A raid on a base lasts " + Duration(r.raidSeconds) +
                    ", on a camp " + Duration(r.outpostRaidSeconds) +
                    (r.raidCooldownSeconds > 0f
                        ? "; afterwards only the defending clan receives " +
                            Duration(r.raidCooldownSeconds) +
                            " of protection from new raids. It may still initiate a raid, which ends that protection."
                        : "; defenders receive no post-raid protection on this server."),
                "Capture a base by holding the " + Metres(r.captureRadius) +
                    " zone around its Ward with more players than the other side: " +
                    Duration(r.captureSeconds) + " of control takes it.",
                "Capture a camp the same way, in the " + Metres(r.outpostCaptureRadius) +
                    " zone around its Flag, with " + Duration(r.outpostCaptureSeconds) +
                    " of control.",
                "The defenders wind the capture back while they outnumber you; equal numbers freeze it.",
                "A clan allied to only one side fights and counts on that side.",
                r.outpostShieldSeconds > 0f
                    ? "A raided camp is shielded for " + Duration(r.outpostShieldSeconds) +
                        ": only its own clan may be inside, nobody can harm anybody through it, " +
                        "nothing on it can be broken and the capture does not move until it lifts."
                    : "A raided camp has no shield on this server: the capture begins at once.",
                "Only the raiding clan can break the defenders' buildings and their Ward or Flag. " +
                    "Against them, ordinary weapons deal up to " +
                    BestDamage(r, AttackKind.Normal) +
                    " of their damage, war hammers up to " + BestDamage(r, AttackKind.WarHammer) +
                    ", the battering ram up to " + BestDamage(r, AttackKind.BatteringRam) +
                    ", the catapult up to " + BestDamage(r, AttackKind.Catapult) +
                    " and fire arrows up to " + BestDamage(r, AttackKind.FireArrow) +
                    ", by what the building is made of. Furniture takes " +
                    Percent(r.furnitureMultiplier) + " of that.",
                r.fireSpreads
                    ? "Fire lit by a fire arrow spreads to nearby wooden pieces."
                    : "Fire lit by a fire arrow burns only the piece it hits.",
                "Nobody can take the raided Ward down with the hammer, and its owners cannot " +
                    "break it themselves.",
                "Capture the Ward and the base is yours: the Ward, the land and everything on it. " +
                    "Beds inside stop belonging to anyone. Take a camp and everything on it is yours.",
                "Destroy the Ward or Flag and it is yours all the same: your own rises in its place. " +
                    "Hold out until the time runs out and the defenders win.",
                "While the raid lasts, clans in it and their allies cannot leave, kick, disband or " +
                    "take new members, and the two sides cannot ally.");
        }

        /// <summary>
        /// Gives the highest damage share one attack kind has against any building material, shown
        /// as a percentage.
        /// </summary>
        private static string BestDamage(SyncConfig r, AttackKind attack)
        {
            // The maximum starts at 0, so if every material returns zero or less the result is
            // Percent(0).
            float best = 0f;
            // The loop only covers the MaterialClass values 0 to 4. With shares of 0.5, 1.0, 0.25,
            // 0 and 0, best ends at 1.0 and that is what Percent formats.
            for (int c = 0; c < 5; c++)
            {
                best = Mathf.Max(best, r.Damage(attack, (MaterialClass)c));
            }
            return Percent(best);
        }

        private static List<string> RavenRules(SyncConfig r)
        {
            List<string> circles = new List<string>();
            List<string> circleCosts = new List<string>();
            // Only positive radii are kept. A setting listing 0, 50 and 100 keeps 50 and 100, and
            // those become circle indices 0 and 1.
            List<float> radii = ModConfig.Floats(r.ravenRadii).FindAll(delegate (float v) { return v > 0f; });
            for (int i = 0; i < radii.Count; i++)
            {
                circles.Add(Metres(radii[i]));
                // The multiplier is looked up by the radius's position after filtering. In the
                // example above, the 100 circle asks CostMultiplier for index 1, even though it
                // was third in the raw setting.
                circleCosts.Add(Metres(radii[i]) + " x" + Number(WarMap.CostMultiplier(r.ravenCostMultipliers, i)));
            }
            // The feather's display name comes from the item id in the rules, so the cost sentence
            // names whatever item the server charges.
            string feather = ClanClient.ItemName(r.ravenFeatherItem);
            // The live state's raven slot count wins whenever it is above zero, so bought extra
            // slots show up. At zero the count falls back to ravensPerClan from the config.
            return Lines(
                "Your clan has " + Plural(ClanClient.Instance.State.ravenSlots > 0
                        ? ClanClient.Instance.State.ravenSlots : r.ravensPerClan, "Scout Raven", "Scout Ravens") +
                    ". A Raven that is out cannot be sent again until it returns.",
                "Ravens are sent from the War Map: pick a spot, and a Raven flies there from one " +
                    "of your Clan Wards.",
                "A Raven takes " + Duration(r.ravenSecondsPerKm) + " for every kilometre, each way.",
                circles.Count > 0
                    ? "It searches a circle around the spot - " + string.Join(", ", circles.ToArray()) +
                        " across, as you choose - and your clan finds the enemy bases and camps inside it."
                    : null,
                r.ravenFeathersPerKm > 0f
                    ? "It costs " + Number(r.ravenFeathersPerKm) + " " + feather +
                        " for every kilometre from the Ward to the spot, taken from that Ward's store" +
                        (circleCosts.Count > 1
                            ? ", and a wider circle costs more: " + string.Join(", ", circleCosts.ToArray()) + "."
                            : ".")
                    : "Ravens fly for free on this server.");
        }

        private static List<string> TradeRules(SyncConfig r)
        {
            // The state's trade-post limit is used only when the player is in a clan and that
            // limit is positive. Otherwise the server-wide maxTradePosts is shown. For example, a
            // clanless player sees the config figure even if the state holds a larger one.
            int limit = ClanClient.Instance.MyClan() != null && ClanClient.Instance.State.maxTradePosts > 0
                ? ClanClient.Instance.State.maxTradePosts : r.maxTradePosts;
            // The per-item cap is joined into the text as it stands, with no number formatting;
            // the other figures go through Duration and Plural.
            return Lines(
                TradeRule(),
                "A clan may set up to " + Plural(limit, "chest", "chests") +
                    " as trade posts: open a chest and press Set trade post.",
                "An offer says what you send and what you want back. The other clan accepts it, " +
                    "declines it or counters it.",
                "A single trade can carry up to " + r.maxAmountPerStack + " of each item.",
                r.caravanSecondsPerKm > 0f
                    ? "Agreed goods travel by caravan between the two trade posts, " +
                        Duration(r.caravanSecondsPerKm) + " for every kilometre."
                    : "Agreed goods arrive within seconds.",
                "A caravan that reaches a full trade post waits with the goods safe, and " +
                    "unloads once there is room.",
                "Goods from a trade that falls through go back home.",
                "A trade post is locked while an offer or a caravan uses it. Closing a route calls off its offers.",
                "Odin-Sent Relics cannot be traded.");
        }

        /// <summary>
        /// Reads the relic settings by name from RelicConfig rather than from SyncConfig.
        /// </summary>
        private static List<string> RelicRules()
        {
            // Switch settings come back as floats, and throughout this method 0.5 is the line
            // between off and on.
            if (ClanWars.Relics.RelicConfig.Value("OdinRelicsEnabled") < 0.5f)
            {
                return Lines("Odin-Sent Relics are switched off on this server. " +
                    "Bosses are still announced and recorded, but send no relics.");
            }
            // The protection and cooldown times are cut to whole seconds by the long cast before
            // RelicTime.Hours formats them. A cooldown under one second therefore drops its
            // sentence.
            long military = (long)ClanWars.Relics.RelicConfig.Value("MilitaryRelicProtectionSeconds");
            long economic = (long)ClanWars.Relics.RelicConfig.Value("EconomicRelicProtectionSeconds");
            long cooldown = (long)ClanWars.Relics.RelicConfig.Value("BossRelicRewardCooldownSeconds");
            // The worn and carried limits are rounded to the nearest whole number. The worn figure
            // only chooses between the two sentences below; the carried figure is printed.
            int worn = Mathf.RoundToInt(ClanWars.Relics.RelicConfig.Value("MaxEquippedRelicsPerPlayer"));
            int carried = Mathf.RoundToInt(ClanWars.Relics.RelicConfig.Value("MaxCarriedRelicsPerPlayer"));
            // The bubble sentence appears if either protection time is positive. When only one is,
            // the other is still printed with its zero hours.
            return Lines(
                "When a boss falls, Odin sends two relics from the sky: a Military one and an " +
                    "Economic one. The Odin Relics tab shows which boss sends which, and where they land.",
                cooldown > 0L
                    ? "A boss that has sent relics sends no more for " + ClanWars.Relics.RelicTime.Hours(cooldown) + "."
                    : null,
                "Only one of each relic exists in the world. " +
                    (ClanWars.Relics.RelicConfig.Value("SubstituteUnavailableRelics") >= 0.5f
                        ? "If a boss's relic is already out there, another free relic of the same kind is sent instead."
                        : "A boss does not send a relic that is already out there."),
                "A relic lands at least " +
                    Metres(ClanWars.Relics.RelicConfig.Value("MinimumRelicDistanceFromClanWard")) +
                    " from any Clan Ward, and every relic is on everyone's War Map.",
                military > 0L || economic > 0L
                    ? "Odin guards a new relic in a bubble nobody can break - a Military one for " +
                        ClanWars.Relics.RelicTime.Hours(military) + ", an Economic one for " +
                        ClanWars.Relics.RelicTime.Hours(economic) + ". The War Map shows only the " +
                        Metres(ClanWars.Relics.RelicConfig.Value("RelicSearchAreaRadius")) + " area it lies in."
                    : "A new relic can be taken as soon as it lands.",
                worn > 0
                    ? "You can wear one relic at a time, and carry " + carried + ", the worn one included."
                    : "Relics cannot be worn on this server. You can carry up to " + carried + " of them.",
                ClanWars.Relics.RelicConfig.Value("ForceRelicDropOnDeath") >= 0.5f
                    ? "Die carrying a relic and it stays in the world, in your tombstone or on the ground."
                    : null,
                "Log out with a relic and it is left where you stood.",
                "A relic missing from the world for " +
                    Duration(ClanWars.Relics.RelicConfig.Value("RelicMissingGraceSeconds")) +
                    " counts as destroyed, and its boss can send it again.",
                "Armour weighing under " +
                    Number(ClanWars.Relics.RelicConfig.Value("HeavyArmorWeightThreshold")) +
                    " kg in all is light armour; at or over it, heavy armour. " +
                    "Some relics favour one or the other.");
        }

        /// <summary>
        /// Raw window seconds are formatted once and reused in both the answer deadline and the
        /// commence deadline.
        /// </summary>
        private static List<string> BattleRules(SyncConfig r, ClanStateView state)
        {
            string window = Duration(r.battleWindowSeconds);
            // The live list of moshpits decides the count when it has any entries, and the
            // configured count is the fallback. If both are zero, the first sentence is null.
            int count = state.moshpits.Count > 0 ? state.moshpits.Count : r.moshpitCount;
            // The honour settings come from the client, not from SyncConfig. They decide the last
            // two sentences.
            HonourRules honours = ClanClient.Instance.Honours;
            // The honours sentence is chosen in two steps. It is null when honours are off, names
            // the per-opponent cap when PerOpponent is positive, and otherwise says every win
            // qualifies.
            return Lines(
                count > 0 ? "This world has " + Plural(count, "moshpit", "moshpits") + " on the Plains, every one on the War Map." : null,
                "Use the Vegvisir in a moshpit to challenge anyone online, whatever their clan - clanmates too.",
                "The player challenged accepts or declines on the Battles tab, within " + window +
                    ", or the challenge is dropped. You can cancel a challenge you sent until it is answered, " +
                    "and either of you can call off an accepted battle until it begins. " +
                    "Accepting a battle calls off any other challenge still waiting for either of you.",
                "Once accepted, you both have " + window + " to commence: stand within " +
                    Metres(r.moshpitRadius) + " of the Vegvisir and press Commence.",
                "When both have commenced the battle begins. Neither of you can leave the moshpit, " +
                    "nobody else can harm either of you, and you cannot harm anybody else. " +
                    "A red arrow over your rival's head shows who you are fighting - only the two of you see it.",
                r.moshpitShieldRadius > 0f
                    ? "Every moshpit stands under a shield reaching " + Metres(r.moshpitShieldRadius) +
                        " from its Vegvisir. Under it nobody can harm anybody, and no blow crosses its edge - " +
                        "except between two players fighting each other."
                    : "Moshpits on this server have no shield.",
                "Several battles can be fought in the same moshpit at once.",
                "Nobody walks into or out of a moshpit. Moshpit Portals carry those who were there " +
                    "when Moder fell in and out.",
                "The first to fall loses. They kneel where they fell for a moment, then get up. " +
                    "The fall costs no items and no skills.",
                "The loser's relics go to the winner, as many as the winner can carry; " +
                    "the rest stay with the loser.",
                "Leaving the server or the moshpit during a battle loses it.",
                !honours.Enabled
                    ? null
                    : honours.PerOpponent > 0
                        ? "Every battle goes on your moshpit record. Wins count towards milestones as " +
                            "qualifying wins, up to " + honours.PerOpponent + " over the same player in any " +
                            Duration(honours.WindowSeconds) + "."
                        : "Every battle goes on your moshpit record, and every win counts towards milestones as a qualifying win.",
                honours.Enabled ? "Each milestone gives a permanent combat reward and a permanent economic reward. " +
                    "Combat rewards are off during your own moshpit battles." : null);
        }

        /// <summary>
        /// Builds the season and renown sentences from the synced config.
        /// </summary>
        private static List<string> RenownRuleLines(SyncConfig r)
        {
            // With renown off, one sentence covers the whole topic.
            if (!r.renownEnabled)
            {
                return Lines("This server keeps no renown and no seasons.");
            }
            // Warbound-only wording needs both flags. With peaceful clans off, the two Warbound
            // sentences stay null even if renownWarboundOnly is set.
            bool warboundOnly = r.renownWarboundOnly && r.peacefulClansEnabled;
            // A season length of 1 or less, zero and negatives included, takes the one-week
            // wording. Any larger value is printed as a number of weeks.
            return Lines(
                r.renownSeasonWeeks <= 1
                    ? "Seasons last one week, from Monday to Monday at 00:00 UTC."
                    : "Seasons last " + r.renownSeasonWeeks + " weeks, from Monday to Monday at 00:00 UTC.",
                "Renown only counts while a season runs, and every clan starts each season at 0.",
                warboundOnly ? "Only Warbound clans earn renown." : null,
                "Capturing a base in a raid earns " + r.renownCaptureBase +
                    " renown, whether its Ward is held or destroyed, and holding it until the raid runs out " +
                    r.renownDefendBase + ".",
                "Capturing a camp earns " + r.renownCaptureOutpost +
                    " renown, whether its Flag is held or destroyed, and holding it " +
                    r.renownDefendOutpost + ".",
                "A defence only counts if the attackers made some capture progress.",
                "Allies standing in the raided ground earn half of what the side they helped earns.",
                "Holding a Military relic earns " + r.renownMilitaryPerHour +
                    " renown an hour and an Economic relic " + r.renownEconomicPerHour +
                    ", while at least one of the clan's members is online.",
                "Winning a clan battle earns " + r.renownBattleWin +
                    " renown, plus " + r.renownBattleWinPerFighter +
                    " for each fighter on the smaller side.",
                warboundOnly ? "Only battles between two Warbound clans earn renown." : null,
                r.renownPairLimit > 0
                    ? "Between the same two clans, at most " + r.renownPairLimit +
                        " raids and " + r.renownPairLimit + " battles earn renown in any " +
                        Duration(r.renownPairWindowSeconds) + "."
                    : null,
                "Clans are ranked by renown, then raids won and held, then whoever reached it first.",
                "A clan needs " + r.renownMinimumToPlace + " renown to place. The season's champion wears a crown " +
                    "beside its tag for the next season.",
                "Season rewards for the next season: 1st +" + r.renownRewardFirst +
                    "%, 2nd +" + r.renownRewardSecond + "%, 3rd +" + r.renownRewardThird +
                    "% more damage to creatures, and as much less damage from them.",
                "Rewards stack while a clan keeps finishing in the top 3, up to " + r.renownRewardCap +
                    "%, and are lost the first season it does not. They belong to the clan: whoever is in it has them.");
        }

        // The clan-deed rules and the clan store, as this server has them.
        private static List<string> DeedRuleLines()
        {
            // Local helper so every deed figure goes through the localized number format.
            string N(long n)
            {
                return LocalizationRuntime.Number(n);
            }

            // When deeds are off, this single sentence replaces all the payout figures.
            if (!ClanWars.Deeds.DeedsConfig.On)
            {
                return Lines("This server deals no clan deeds.");
            }
            // Every figure is read from DeedsConfig at build time, so the text follows the
            // server's current deed settings.
            return Lines(
                "A clan's age moves when its next boss falls and a member, or one of the clan's tames or summons, " +
                    "dealt it damage. Bosses count in order.",
                "Every clan has a path of five deeds for its age; every member has a path of five of their own. " +
                    "A new age lapses what is unfinished.",
                "A clan path step pays " + N(ClanWars.Deeds.DeedsConfig.GoldStep) +
                    " clan gold for an easy deed and two or three times that for a hard one; the whole path pays " +
                    N(ClanWars.Deeds.DeedsConfig.GoldPath) + " more. A personal step pays " +
                    N(ClanWars.Deeds.DeedsConfig.CoinsStep) + " Coins the same way; the whole path pays " +
                    N(ClanWars.Deeds.DeedsConfig.CoinsPath) + " more. Every age past the Meadows pays " +
                    Percent(ClanWars.Deeds.DeedsConfig.PerAge) + " more.",
                "Deeds are turned in to the Warlord at the world spawn. Trophies are the only thing handed in; " +
                    "metal, food, meads and ammunition are counted in the clan's chests and packs.",
                "A clan deed's amount grows with the clan's size, fixed when the deed is dealt.",
                "Each Monday every Warbound clan is dealt " + N(ClanWars.Deeds.DeedsConfig.Pvp) + " war deeds, paid " + N(ClanWars.Deeds.DeedsConfig.RenownPvp) +
                    " renown the moment they are done; the Duellist deed pays " + N(ClanWars.Deeds.DeedsConfig.Duellist) +
                    " Hacksilver and no renown. They lapse with the season.",
                "A rival capturing a base or a camp of a Warbound clan swears a Blood Feud: capture one of theirs within " +
                    N(ClanWars.Deeds.DeedsConfig.FeudHours) + " hours for " + N(ClanWars.Deeds.DeedsConfig.RenownFeud) + " renown.",
                "Clan gold is earned by clan deeds and by Coins put in a Clan Ward's store, and spent on Workshop kits " +
                    "by the leader and officers. The Armoury sells gear for a player's own Coins. Neither sells past the clan's age.");
        }

        /// <summary>
        /// Describes the Hacksilver store from StoreConfig, with the renown switch taken from the
        /// synced config.
        /// </summary>
        private static List<string> StoreRuleLines(SyncConfig r)
        {
            // With the store off, one sentence stands for the whole store.
            if (!ClanWars.Store.StoreConfig.On)
            {
                return Lines("This server has no clan store.");
            }
            // The earning sentence depends on renown being on, because Hacksilver is only
            // described as coming from renown. The second argument to PriceText is the purchase
            // tier: 1 for the first buy, 2 for the next.
            return Lines(
                r.renownEnabled
                    ? "Clans earn " + ClanWars.Store.StoreConfig.Rate + " Hacksilver for every point of renown they gain. It is kept from season to season."
                    : "This server keeps no renown, so no Hacksilver is earned.",
                "Only the leader and officers spend it, standing by the Viking Quartermaster in the Sanctuary at the world spawn.",
                "Fourth Raven " + PriceText("fourth_raven", 1) +
                    ", one more trade post " + PriceText("trade_post", 1) +
                    ", one more member slot " + PriceText("member_slot", 1) + ".",
                "Bigger camps " + PriceText("bigger_camps", 1) +
                    ", then " + PriceText("bigger_camps", 2) + ": " +
                    ClanWars.Store.StoreConfig.CampStep + " more pieces in every camp each time.",
                "Ward store " + PriceText("ward_store", 1) +
                    ", then " + PriceText("ward_store", 2) +
                    ": five more feather slots in every Clan Ward each time.",
                "Trinkets are bought for one member and bound to them: they cannot be dropped, traded or stored, " +
                    "they stay with them when they die, and they never wear out.",
                "A trinket is worn instead of a relic, and no trinket changes a fight between players.",
                "Clan banners cost " + PriceText("banners", 1) +
                    " once. Members then build them on the clan's land from 3 wood, 2 leather scraps and 1 resin.");
        }

        /// <summary>
        /// The character-policy sentences. A switch that is off either gives the opposite wording
        /// or leaves a null entry.
        /// </summary>
        private static List<string> CharacterRules(SyncConfig r)
        {
            // The "kept as they are" sentence only appears alongside the fresh-character rule,
            // which it qualifies.
            return Lines(
                r.freshCharactersRequired
                    ? "A character joining this server for the first time must be fresh: nothing beyond the starting kit, no forsaken power and no skill above " + Number(r.freshMaxSkillLevel) + "."
                    : "Any character may join this server, fresh or not.",
                r.freshCharactersRequired ? "Characters that already belonged to this world are kept as they are." : null,
                r.bindCharactersToServer
                    ? "A character that has played here is turned away if it comes back with gear, a better piece, a forsaken power or higher skills than it left with."
                    : "Characters may come and go between worlds as they like.",
                r.requireClanWarsMod ? "Every player must run the same Clan Wars version as the server." : null);
        }

        /// <summary>
        /// Turns one raid log entry into a coloured result line, seen from this clan's side.
        /// </summary>
        private static string LogResult(UiRaidLog e)
        {
            // A camp raid names the Flag and a base raid names the Ward.
            string target = e.onOutpost ? "Flag" : "Ward";
            // The stored result is cast to RaidState, and the attack flag flips whose win it was.
            // For example, attack false with WardDestroyed on a camp reads "Lost - our Flag was
            // destroyed".
            switch ((RaidState)e.result)
            {
                case RaidState.AttackerVictory:
                    return e.attack ? "<color=#7CFC00>Won</color> - captured their " + target
                                    : "<color=#FF6060>Lost</color> - our " + target + " was captured";
                case RaidState.WardDestroyed:
                    return e.attack ? "<color=#7CFC00>Won</color> - destroyed their " + target
                                    : "<color=#FF6060>Lost</color> - our " + target + " was destroyed";
                case RaidState.DefenderVictory:
                    return e.attack ? "<color=#FF6060>Lost</color> - they held out"
                                    : "<color=#7CFC00>Won</color> - we held out";
                // Any other result value, including ones not listed here, falls through to the
                // neutral "Ended" line.
                default:
                    return "<color=#9A8C74>Ended</color> - the " + target + " changed hands another way";
            }
        }

        /// <summary>
        /// Limits protected-structure messages to one per four seconds of Time.time, so repeated
        /// hits do not flood the screen.
        /// </summary>
        public static void NotifyStructureProtected(string message)
        {
            float now = Time.time;
            // _protectedNotice holds the earliest time the next message may show. Calls before
            // then are dropped, not queued.
            if (now < _protectedNotice)
            {
                return;
            }

            // For example, a message shown at 10.0 blocks anything until 14.0. A call at 12.0 is
            // ignored, and one at exactly 14.0 shows.
            _protectedNotice = now + 4f;
            Compat.ShowCenterMessage(message);
        }

        /// <summary>Appends a crisp pending-save line to the inventory details.</summary>
        private static void PendingWorldSaveLabel(float y, float x, float w)
        {
            // The label is made with empty text and then filled from the localization key. The
            // fallback wording is used for languages without it.
            LocalizationRuntime.SetFormattedText(
                Label(y, x, w, "", UiStyle.Gold), "ui.inventory.pending_world_save", "Pending world save", null);
        }

        // ---- layout helpers ----------------------------------------------------------

        private static TMP_Text Label(float y, float x, float w, string text, Color colour, bool literal = false, bool bold = false)
        {
            // Wide text wraps and the row takes the room it needs. A control that cannot
            // wrap keeps the fixed height the layout has always used.
            if (w >= ProseW)
            {
                // Columns at least ProseW wide go through Prose, which wraps and grows. Narrower
                // labels stay on one fixed 22-pixel line.
                return Prose(y, x, w, text, colour, literal);
            }

            // Labels are fetched by the key "Label"; the delegate is the builder handed to Reuse
            // for this key.
            TextMeshProUGUI label = Reuse("Label", delegate
            {
                return UiStyle.MakeText("L", _content, "", 15, colour, false, TextAlignmentOptions.Left);
            });
            SetRowText(label, text, literal);
            label.color = colour;
            // The text sits 3 pixels below the row top, matching Prose.
            UiStyle.Place(label.rectTransform, x, y + 3f, w, 22f);
            label.alignment = TextAlignmentOptions.TopLeft;
            // Bold is set both ways so a reused label does not keep the previous row's style.
            label.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            // Fit is attached with the 15-point base size, and RequestLayout is given as the
            // callback.
            BoundedTextFit.Attach(label, 15f, RequestLayout);
            return label;
        }

        /// <summary>
        /// Draws wrapping text whose height follows its content, so long rule sentences take
        /// several lines.
        /// </summary>
        private static TMP_Text Prose(float y, float x, float w, string text, Color colour, bool literal)
        {
            TextMeshProUGUI prose = Reuse(ProseName, delegate
            {
                return UiStyle.MakeText(ProseName, _content, "", 15, colour, false, TextAlignmentOptions.Left);
            });
            SetRowText(prose, text, literal);
            prose.color = colour;
            prose.alignment = TextAlignmentOptions.TopLeft;
            // Wrapping is switched on before the height is measured, because FitProse measures at
            // the rect's width.
            BoundedTextFit.Wrap(prose);
            // The reusable prose font may already be scaled from a prior row.
            prose.fontSize = 15f;
            // The fixed 22-pixel height is only a starting size; FitProse resizes it next.
            UiStyle.Place(prose.rectTransform, x, y + 3f, w, 22f);

            // The row is as tall as its text, and the paint below places the next one, so
            // nothing is drawn on top of it. A narrow column wraps to three or four lines;
            // a row held to one line would cover the rows under it.
            FitProse(prose);
            return prose;
        }

        /// <summary>
        /// Sets a text's height to what its content needs at its current width, with a 22-pixel
        /// minimum.
        /// </summary>
        private static void FitProse(TMP_Text t)
        {
            // The width is kept at 1 or more so a rect that has not been sized yet does not
            // measure at zero width.
            float width = Mathf.Max(1f, t.rectTransform.rect.width);
            // Empty text or a missing font measures as 0, which the floor then raises to 22.
            float height = string.IsNullOrEmpty(t.text) || t.font == null
                ? 0f
                : t.GetPreferredValues(t.text, width, float.PositiveInfinity).y + 2f;
            t.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(22f, height));
        }

        /// <summary>
        /// A button on its own row. Buttons that would never work are still shown, dimmed,
        /// because showing somebody what they cannot do is half of explaining it to them.
        /// </summary>
        private static void Btn(float y, float x, float w, string label,
            Action onClick, Color? colour = null, bool enabled = true, bool literal = false)
        {
            // The builder uses this call's label, width and colour only when a new button is made.
            // A reused button is updated below.
            Button b = Reuse("Button", delegate
            {
                return UiStyle.MakeButton("B_" + label, _content, label, w,
                    22f, null, enabled ? colour : UiStyle.Dim);
            });

            // The true argument also finds text on inactive children.
            TMP_Text text = b.GetComponentInChildren<TMP_Text>(true);
            if (text != null)
            {
                // The text is set again only when the label or its literal flag changed.
                RowControl repeated = _drawingRow != null && _drawingRow.Cursor > 0
                    ? _drawingRow.Controls[_drawingRow.Cursor - 1]
                    : null;
                // Text is only rewritten when the source or flag differs; otherwise the
                // localization call is skipped on every repaint. Without a record to compare with,
                // the text is always set.
                bool same = repeated != null && repeated.Source == label && repeated.Literal == literal;
                if (!same)
                {
                    if (repeated != null)
                    {
                        repeated.Source = label;
                        repeated.Literal = literal;
                    }
                    // A literal label is shown as given. Any other label goes through
                    // localization.
                    if (literal)
                    {
                        LocalizationRuntime.SetLiteralText(text, label);
                    }
                    else
                    {
                        LocalizationRuntime.SetLocalizedText(text, label);
                    }
                }
                // A disabled button always shows Dim text. An enabled one uses the given colour,
                // or Parchment when none is given.
                text.color = enabled ? colour ?? UiStyle.Parchment : UiStyle.Dim;
            }

            // Old listeners are cleared every time, so a reused button cannot run an action from
            // an earlier row. A disabled button or a null onClick ends up with no listener at all.
            b.onClick.RemoveAllListeners();
            if (enabled && onClick != null)
            {
                b.onClick.AddListener(delegate { onClick(); });
            }
            b.interactable = enabled;

            // y is the top of the row; the button sits one pixel below it.
            UiStyle.Place(b.GetComponent<RectTransform>(), x, y + 1f, w, 22f);
            // Button fit is hooked to RequestLayout after placement, so the fit works from the
            // placed rect.
            BoundedTextFit.AttachButton(b, RequestLayout);
        }

        /// <summary>A member's id as text, written the same on every machine.</summary>
        private static string MemberId(SyncMember member)
        {
            // The invariant culture keeps the id's digits the same whatever the player's locale.
            return member.playerId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>A text box; every edit goes to <paramref name="onChange"/>.</summary>
        private static void Field(float y, float x, float w, string value,
            Action<string> onChange, int limit, string hint, bool literal = false)
        {
            // The key includes the hint and the literal flag, so fields with different hints get
            // different controls.
            TMP_InputField input = Reuse("Field:" + hint + ":" + literal, delegate
            {
                return UiStyle.MakeInput("F", _content, w, 24f, hint);
            });
            // When no input field comes back, a dim hint is drawn in its place and nothing else
            // about the field is set.
            if (input == null)
            {
                // Without an input field, say where to type instead.
                Label(y, x, w, "<i>type in chat instead</i>", UiStyle.Dim);
                return;
            }

            // The limit is applied on every draw, so a reused field takes the current caller's
            // limit.
            input.characterLimit = limit;
            if (literal)
            {
                // A literal field has its text component registered as literal text.
                LocalizationRuntime.RegisterLiteralText(input.textComponent);
            }

            // Rewritten only when it changed and never while being edited, so the cursor
            // stays where it is.
            if (!input.isFocused)
            {
                // Null counts as empty text, and the text is only set when it differs.
                // SetTextWithoutNotify keeps this update from calling onChange.
                if (input.text != (value ?? ""))
                {
                    input.SetTextWithoutNotify(value ?? "");
                }
            }

            // Listeners are replaced each draw, so edits reach only the latest onChange.
            input.onValueChanged.RemoveAllListeners();
            input.onValueChanged.AddListener(delegate (string v) { onChange(v); });

            UiStyle.Place(input.GetComponent<RectTransform>(), x, y + 1f, w, 24f);
            // Each drawn field is recorded in _inputs.
            _inputs.Add(input);
        }

        /// <summary>
        /// Checks the create form and sends the create command, then clears the form.
        /// </summary>
        private static void FoundClan()
        {
            // Null form values count as empty, and surrounding spaces are dropped before the
            // length check.
            string tag = (_createTag ?? "").Trim();
            string name = (_createName ?? "").Trim();
            SyncConfig r = ClanClient.Instance.Rules;

            // Only the length is checked here. With a minimum of 2 and a maximum of 4, "AB " trims
            // to "AB" and passes, while "ABCDE" is rejected with a printed message.
            if (tag.Length < r.minTagLength || tag.Length > r.maxTagLength)
            {
                ClanClient.Print("<color=red>Tag must be " + r.minTagLength + "-" + r.maxTagLength +
                    " letters or digits.</color>");
                return;
            }
            // An empty name takes the tag, so the command always carries a name.
            if (name.Length == 0)
            {
                name = tag;
            }
            // Colour and emblem must be valid ids before anything is sent. Each failure prints its
            // own message and returns.
            if (!ClanColours.IsColour(_createColour))
            {
                ClanClient.Print("<color=red>Pick a clan colour first.</color>");
                return;
            }
            if (!ClanEmblems.IsEmblem(_createEmblem))
            {
                ClanClient.Print("<color=red>Pick a clan emblem first.</color>");
                return;
            }

            // Ids are written in the invariant culture so the server parses them the same from any
            // locale.
            CultureInfo c = CultureInfo.InvariantCulture;
            // The argument order is tag, colour, emblem, name.
            Cmd("create", tag, _createColour.ToString(c), _createEmblem.ToString(c), name);
            // The form is cleared as soon as the command is sent, without waiting for the server's
            // answer.
            _createTag = "";
            _createName = "";
            _createColour = 0;
            _createEmblem = 0;
        }

        // ---- shared pieces -----------------------------------------------------------

        /// <summary>The colour row: its heading, with the colour field beside it.</summary>
        private static void BuildColourPicker(List<Action<float>> rows, string heading, int selected,
            int emblemId, Action<int> pick, string ownClanId)
        {
            // The row is added as a drawer that takes its y later. It puts the heading at x 0 and
            // 260 wide, and the colour field at x 276 and 300 wide.
            rows.Add(delegate (float y)
            {
                Label(y, 0f, 260f, heading, UiStyle.Gold);
                ColourField(y, 276f, 300f,
                    selected, emblemId, pick, ownClanId);
            });
        }

        /// <summary>
        /// One colour, shown by its own paint; a colour that is taken is darkened. A picked
        /// one gets a gold border behind the fill that reaches three pixels past it.
        /// Neither image takes clicks.
        /// </summary>
        private static void Swatch(float y, float x, Color colour, bool picked, bool free)
        {
            // The frame is 30 wide and starts 3 pixels left of the 24-wide fill, so it shows 3
            // pixels on each side. It is 3 pixels higher up than the fill.
            if (picked)
            {
                Image edge = RowBlock("SwatchFrame", UiStyle.Gold);
                edge.raycastTarget = false;
                UiStyle.Place(edge.rectTransform, x - 3f, y + 3f,
                    30f, GuidePad);
            }
            // A taken colour is scaled to 30% with 0.75 alpha. For example, (1, 0.5, 0) becomes
            // (0.3, 0.15, 0).
            Image fill = RowBlock("Swatch", free
                ? colour
                : new Color(colour.r * 0.3f, colour.g * 0.3f, colour.b * 0.3f, 0.75f));
            fill.raycastTarget = false;
            UiStyle.Place(fill.rectTransform, x, y + 6f, 24f, GuideGap);
        }

        /// <summary>
        /// A bar: a dark one for the whole amount, and a brighter one in front for how
        /// much of it there is.
        /// </summary>
        private static void Bar(float y, float x, float w, float fill, Color colour)
        {
            // The dark background always covers the full width, even when the fill is empty.
            UiStyle.Place(RowBlock("BarBg", new Color(0f, 0f, 0f, 0.35f)).rectTransform,
                x, y + 6f, w, GuideGap);
            // The fill is clamped to 0..1. With a fill of 0.4 and a width of 200 the bright bar is
            // 80 wide, and a fill of 1.3 draws full width.
            float f = Mathf.Clamp01(fill);
            // At zero or below, no fill block is placed.
            if (f <= 0f)
            {
                return;
            }
            UiStyle.Place(RowBlock("BarFill", colour).rectTransform, x, y + 6f, w * f, GuideGap);
        }

        /// <summary>A round mark, level with the first line of text in whatever sits in the row.</summary>
        private static void Dot(float y, float x, bool online)
        {
            // The 8-pixel dot is set 9 pixels below the row top so it lines up with the text's
            // first line.
            UiStyle.Place(RowBlock("Dot", online ? UiStyle.Online : UiStyle.Offline).rectTransform,
                x, y + 9f, 8f, 8f);
        }

        /// <summary>Sends a command and marks the window to be drawn again.</summary>
        private static void Cmd(string verb, params string[] args)
        {
            // The params array is copied into a new list for Send.
            ClanClient.Instance.Send(verb, new List<string>(args));
            // _dirty is set right after sending; it does not wait for the reply.
            _dirty = true;
        }

        private static Color RelationColour(SyncClan clan)
        {
            // A player with no clan sees every clan in the Clanless colour.
            SyncClan mine = ClanClient.Instance.MyClan();
            if (mine == null)
            {
                return UiStyle.Clanless;
            }
            // The player's own clan is matched by id first. After that, the ally list decides
            // between Allied and Rival.
            if (mine.id == clan.id)
            {
                return UiStyle.OwnClan;
            }
            return mine.allies.Contains(clan.id) ? UiStyle.Allied : UiStyle.Rival;
        }

        private static string RankName(ClanRank rank)
        {
            // Leader and Officer have their own names. Every other rank reads "Member".
            switch (rank)
            {
                case ClanRank.Leader:  return "Leader";
                case ClanRank.Officer: return "Officer";
                default:               return "Member";
            }
        }

        private static void BuildDeedsTab(List<Action<float>> rows, SyncClan clan, ClanStateView state)
        {
            // The server switch is checked before membership, so a clanless player on a server
            // without deeds is told deeds are off rather than to join a clan.
            if (!ClanWars.Deeds.DeedsConfig.On)
            {
                PageHead(rows, "deeds", "Deeds");
                EmptyCard(rows, "deeds", "Clan deeds are switched off on this server.");
                return;
            }
            // A clanless player gets a prompt card instead of the deeds page, which needs a clan.
            if (clan == null)
            {
                PageHead(rows, "deeds", "Deeds");
                EmptyCard(rows, "deeds", "Join a clan to take on deeds.");
                return;
            }
            BuildDeedsPage(rows, clan, state, false);
        }
    }
}
