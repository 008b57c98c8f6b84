/*
 * Builds the help text shown in the clan panel and steers the hall's page turning and refreshing.
 * GuideText picks a title and fixed lines for each guide page, reading live rule values from the
 * client. For some pages it hands off to the ...Now helpers or RaidTactics, which add situational
 * notes to a separate list that is appended last. RuleSummary gives the lead line for each rules
 * tab. The hall methods share static panel state (_hallMode, _hallView, _scroll, _dirty,
 * _hallWatchAt). The open methods reset that state and zero the watch time, so WatchHall's
 * throttle does not hold back its next hall_watch request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClanWars.I18n;
using ClanWars.Model;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ClanWars.Client
{
    public static partial class ClanUI
    {
        /// <summary>
        /// Fills lines with the help text for the page and returns its title. Lines starting with #
        /// are section headings, and an empty string is a blank line. Page-specific notes gather in
        /// notes and are added under a single Right now heading at the end, only if there are any.
        /// </summary>
        private static string GuideText(GuidePage page, SyncClan clan, ClanStateView state, List<string> lines)
        {
            // Rule values are read once here and shared by every case that prints a server-set
            // number, such as the stack cap, outposts per Ward and the renown minimum.
            var cfg = ClanClient.Instance.Rules;
            // Notes collect here rather than in lines, so whatever case ran, they all land
            // together after the permanent text.
            var notes = new List<string>();
            string title;
            // Every case assigns title before break, as the method must return it. Any page not
            // named below falls to default, which shows the selected rules tab.
            switch (page)
            {
                // Uses the same Roster title as the member view, so the tab reads the same whether
                // or not the player has a clan.
                case GuidePage.NoClan:
                    title = "Roster";
                    lines.Add("You are not in a clan yet. Found your own, or join one you are invited to.");
                    lines.Add("");
                    lines.Add("#Found a clan");
                    lines.Add("1. Type a short tag, such as WOLF, and your clan's name.");
                    lines.Add("2. Pick a clan colour. It marks your Wards and your people on sight.");
                    lines.Add("3. Pick an emblem to go with it. It stands before your tag wherever the tag is shown, and no two clans bear the same emblem in the same colour.");
                    lines.Add("4. Press Found clan. You become its leader.");
                    lines.Add("");
                    lines.Add("#Join a clan");
                    lines.Add("Ask an officer or the leader of a clan to invite you. The invitation appears here: press Join to accept it, or Decline.");
                    lines.Add("");
                    lines.Add("#Clans on this server");
                    lines.Add("Every clan on the server, with how many members it has.");
                    break;
                case GuidePage.Roster:
                    title = "Roster";
                    lines.Add("Your clan: its colour, its members, their ranks and who is online.");
                    lines.Add("");
                    lines.Add("#Ranks");
                    lines.Add("The leader runs the clan, officers help run it, and members play for it.");
                    lines.Add("Officers and the leader invite players who have no clan. Officers can kick members of a lower rank.");
                    lines.Add("Only the leader promotes and demotes, changes the clan's colour, disbands the clan and makes or breaks alliances.");
                    lines.Add("Make leader hands the leadership to an officer, and the old leader becomes an officer.");
                    lines.Add("The leader also picks the clan's emblem, shown before its tag wherever the tag appears.");
                    lines.Add("");
                    lines.Add("#Invite a player");
                    lines.Add("Press Invite beside Members, then pick someone online without a clan, or type their name.");
                    lines.Add("");
                    lines.Add("#Leave the clan");
                    lines.Add("Press Leave to leave the clan. The leader can end the clan for everyone with Disband.");
                    lines.Add("The last member to leave ends the clan, as Disband does.");
                    // The Discord section appears only when state exists and reports Discord
                    // enabled; a null state skips the section instead of reading through it.
                    if (state != null && state.discordEnabled) { lines.Add(""); lines.Add("#Discord"); lines.Add("Link this character to your Discord account: type your Discord username and press Send me a code, then type the code the bot sends you by private message and press Confirm code."); lines.Add("No message? The Discord link channel gives you the code too."); }
                    // RosterNow returns at once for a null clan, so a player without a clan gets
                    // no Right now section from this page.
                    RosterNow(clan, state, notes);
                    break;
                case GuidePage.Invite:
                    title = "Invite a player";
                    lines.Add("Choose who to invite into your clan.");
                    lines.Add("");
                    lines.Add("1. Type the player's name and press Invite.");
                    lines.Add("2. Or press Invite beside someone in the list of players online without a clan.");
                    lines.Add("");
                    lines.Add("They see the invitation on their own Roster, and choose to join or decline.");
                    lines.Add("Players already in a clan cannot be invited, and that includes you.");
                    lines.Add("");
                    lines.Add("Press Back to return to your clan.");
                    break;
                case GuidePage.Diplomacy:
                    title = "Diplomacy";
                    // Diplomacy, Trade, Bases and Enemies each replace their whole body with a
                    // two-line pointer to the Roster tab when there is no clan.
                    if (clan == null) { lines.Add("Join a clan before dealing with other clans."); lines.Add("Found or join one on the Roster tab."); }
                    else
                    {
                        lines.Add("How your clan stands with every other clan.");
                        lines.Add("");
                        lines.Add("#Allies");
                        // AllianceRule is given the rules, so the allies line is built from the
                        // server's settings instead of being fixed text.
                        lines.Add(AllianceRule(cfg));
                        lines.Add("Your allies are listed first, with their trade route if one is open. The leader can press Break to end an alliance.");
                        lines.Add("Open a route from the Trade tab.");
                        lines.Add("");
                        lines.Add("#Make an alliance");
                        lines.Add("1. Find the clan under Other clans. Your leader presses Offer alliance.");
                        lines.Add("2. Their leader answers under Alliance offers, with Accept or Reject.");
                        lines.Add("");
                        lines.Add("Clans raiding each other cannot ally until the raid is over.");
                    }
                    break;
                case GuidePage.Trade:
                    title = "Trade";
                    if (clan == null) { lines.Add("Join a clan to trade."); lines.Add("Found or join one on the Roster tab."); }
                    else
                    {
                        lines.Add(TradeRule());
                        lines.Add("");
                        lines.Add("#1. Set up a trade post");
                        lines.Add("Open a chest and press Set trade post in its window. Its goods are what you trade from.");
                        lines.Add("");
                        lines.Add("#2. Open a route");
                        lines.Add("Ally with a clan on the Diplomacy tab. It then appears under Routes: press Open route.");
                        lines.Add("");
                        lines.Add("#3. Make an offer");
                        lines.Add("Press New offer on a route, or Initiate trade on one of your trade posts.");
                        lines.Add("");
                        lines.Add("#4. Answer offers");
                        lines.Add("Offers to your clan appear under Offers. Accept them, Counter with other terms, or Decline.");
                        lines.Add("");
                        lines.Add("#5. Caravans");
                        lines.Add("Once a trade is agreed, caravans carry the goods. Caravans shows each one on its way and when it arrives.");
                        // Only one locked-post note is added however many posts are locked, since
                        // Any only answers whether at least one is.
                        if (state.tradePosts.Any(p => p.locked)) notes.Add("<color=#9A8C74>A post is locked while an offer or caravan uses it.</color>");
                        // Deliveries waiting for space are grouped by wait reason and only the
                        // first of each group is kept, so repeated reasons give one note. For
                        // example, waiting caravans with reasons A, A and an empty reason form two
                        // groups. Only A yields a note, because empty reasons are skipped below.
                        foreach (var d in state.deliveries.Where(d => d.state == (int)ShipmentState.WaitingForSpace).GroupBy(d => d.waitReason).Select(r => r.First()))
                        {
                            // The reason fills the waitreason placeholder of the localized
                            // template; the template key supplies the rest of the sentence.
                            if (!string.IsNullOrEmpty(d.waitReason)) notes.Add(LocalizationRuntime.SourceText("ui.clanui.the_goods_are_held_safe_and_unload_by_themselves", new Dictionary<string, string> { ["waitreason"] = d.waitReason }));
                        }
                    }
                    break;
                case GuidePage.Composer:
                    title = "New offer";
                    lines.Add("Build the offer your clan sends to an ally.");
                    lines.Add("");
                    lines.Add("1. Trade with: choose the ally.");
                    lines.Add("2. From: choose which of your trade posts the goods leave from.");
                    lines.Add("3. To: choose which of their trade posts to trade with.");
                    lines.Add("4. Under You send, click a slot, pick an item from your chest, and set how many.");
                    lines.Add("5. Under You want, fill the slots from their chest the same way.");
                    lines.Add("6. Press Send offer. They accept it, decline it or counter it.");
                    lines.Add("");
                    // The per-item cap is the rules' maxAmountPerStack, concatenated straight in:
                    // a cap of 50 reads "up to 50 of each item".
                    lines.Add("A single trade can carry up to " + cfg.maxAmountPerStack + " of each item.");
                    lines.Add("Cancel throws the offer away.");
                    // The no-allies note depends only on TradableAllies returning an empty list.
                    if (TradeComposer.TradableAllies().Count == 0) notes.Add("You have no allies to trade with - ally with a clan and open a route.");
                    // The null-conditional makes the comparison false when MyPost returns null, so
                    // the locked note appears only for a post that exists and is locked.
                    if (TradeComposer.MyPost()?.locked == true) notes.Add("<color=#9A8C74>A post is locked while an offer or caravan uses it.</color>");
                    break;
                case GuidePage.Counter:
                    title = "Counter";
                    lines.Add("They asked for certain goods. A counter offers them something else in return.");
                    lines.Add("");
                    lines.Add("1. Under Your counter, click a slot, pick an item from your chest, and set how many.");
                    lines.Add("2. Press Send counter. They accept or reject it.");
                    lines.Add("");
                    lines.Add("Cancel leaves their offer as it was.");
                    break;
                case GuidePage.ChestPick:
                    title = "Choose an item";
                    lines.Add("This is the chest behind the trade post.");
                    lines.Add("");
                    // PickingSlot counts from zero and the text counts from one, so index 0 prints
                    // as slot 1.
                    lines.Add("Click an item to put it in slot " + (TradeComposer.PickingSlot + 1) + ".");
                    lines.Add("Items already in the deal are greyed out.");
                    lines.Add("");
                    lines.Add("Close goes back to the offer.");
                    break;
                case GuidePage.Bases:
                    title = "Bases";
                    if (clan == null) { lines.Add("Join a clan before making enemies."); lines.Add("Found or join one on the Roster tab."); }
                    else
                    {
                        lines.Add("Everything your clan holds, and the bases of your allies that you know of.");
                        lines.Add("");
                        lines.Add("#Clan Wards");
                        lines.Add("A Clan Ward claims the land around it for your clan. Build one with the hammer.");
                        lines.Add("");
                        lines.Add("#Outposts");
                        lines.Add("An Outpost is a camp away from home: raise a Clan Outpost Flag to make one.");
                        // outpostsPerWard is clamped at zero before use, and only exactly 1 takes
                        // the singular template. Values of 0, a negative value (clamped to 0) and
                        // 3 all take the plural one. The number is formatted with the invariant
                        // culture, so it does not depend on the player's culture settings.
                        lines.Add("Every Clan Ward you hold is worth " + LocalizationRuntime.SourceText(Mathf.Max(0, cfg.outpostsPerWard) == 1 ? "ui.format.count.outposts.one" : "ui.format.count.outposts.many", new Dictionary<string, string> { ["number"] = Mathf.Max(0, cfg.outpostsPerWard).ToString(System.Globalization.CultureInfo.InvariantCulture) }) + ".");
                        lines.Add("The pieces count shows how full each camp is.");
                        lines.Add("");
                        lines.Add("#What you can do");
                        lines.Add("Officers can Rename a Ward or an Outpost. View on War Map shows it on the map.");
                    }
                    break;
                case GuidePage.Raids:
                    title = "Raids";
                    lines.Add("Every raid your clan is fighting, attacking or defending: who is fighting whom, where, how long is left and how far the capture has gone.");
                    lines.Add("");
                    lines.Add("While your clan is raiding or being raided, the alert above the clan panel's buttons opens this page. It is red for a raid on your clan and amber for one by it.");
                    // One tactics note per live raid, in the order LiveRaids yields them; with no
                    // raid under way this page has no Right now section.
                    foreach (var raid in LiveRaids()) notes.Add(RaidTactics(raid));
                    break;
                case GuidePage.Enemies:
                    title = "Enemies";
                    if (clan == null) { lines.Add("Join a clan before making enemies."); lines.Add("Found or join one on the Roster tab."); }
                    else
                    {
                        lines.Add("Every enemy Clan Ward and Clan Outpost Flag your clan has found.");
                        lines.Add("");
                        lines.Add("1. Send Scout Ravens from the War Map to search the land.");
                        lines.Add("2. What they find is listed here, with where it is and whether its defenders are near.");
                        lines.Add("3. Press View on War Map to see it up close.");
                        lines.Add("");
                        // RaidStartRule always contributes a line. WardDiscoveryRule may return
                        // null, and then its line is left out.
                        lines.Add(RaidStartRule(cfg));
                        var warded = WardDiscoveryRule(cfg);
                        if (warded != null) lines.Add(warded);
                        lines.Add("A Peaceful clan's bases cannot be raided.");
                    }
                    break;
                case GuidePage.Relics:
                    title = "Odin Relics";
                    lines.Add("Odin-Sent Relics are powerful items that fall from the sky when a boss is defeated.");
                    lines.Add("");
                    lines.Add("#Active Relics");
                    lines.Add("Every relic in the world, where it is now and which boss sent it. Every relic is on everyone's War Map.");
                    lines.Add("A new relic is guarded for a while: Protection Remaining shows how long before it can be taken.");
                    lines.Add("View on War Map shows where a relic is.");
                    lines.Add("");
                    lines.Add("#Boss Progression");
                    lines.Add("For each boss: where to look for it, which relics it sends, and any remaining reward cooldown.");
                    // The cooldown is looked up by name and cast to whole seconds as a long. Zero
                    // or a negative value hides the sentence.
                    var reward = (long)ClanWars.Relics.RelicConfig.Value("BossRelicRewardCooldownSeconds");
                    // RelicTime.Hours turns the seconds into the text placed in the sentence.
                    if (reward > 0) lines.Add("A boss that has sent relics sends no more for " + ClanWars.Relics.RelicTime.Hours(reward) + ".");
                    break;
                case GuidePage.Duels:
                    title = "Battles";
                    lines.Add("Challenge any player online to a one-on-one fight at a moshpit.");
                    lines.Add("");
                    lines.Add("#Challenge a player");
                    lines.Add("1. Go to a moshpit through a Moshpit Portal. Every moshpit is on the War Map.");
                    lines.Add("2. Use the Vegvisir in its middle. This page opens with everyone online.");
                    lines.Add("3. Press Challenge beside the player you want to fight.");
                    lines.Add("");
                    lines.Add("#Answer a challenge");
                    lines.Add("Challenges to you appear under Your Battles. Press Accept or Decline.");
                    lines.Add("");
                    lines.Add("#The fight");
                    lines.Add("Once accepted, both of you stand in the moshpit and press Commence. The fight starts when you both have.");
                    lines.Add("Neither of you can leave the moshpit until one of you falls. Nobody else can harm either of you. Your rival has a red arrow overhead.");
                    lines.Add("The first to fall loses. They kneel where they fell for a moment, then get up. The fall costs no items and no skills.");
                    lines.Add("The loser's relics go to the winner, as many as the winner can carry; the rest stay with the loser.");
                    lines.Add("Leaving the server or the moshpit during a battle loses it.");
                    lines.Add("");
                    lines.Add("#Moshpit Portals");
                    lines.Add("Nobody walks into or out of a moshpit. Moshpit Portals are the way in and out.");
                    lines.Add("Be within 100 metres when Moder falls to learn the Moshpit Portal. Only those who have can use one.");
                    lines.Add("Build it on your clan's land, one on each territory. Every moshpit has its own in the room at its north gate.");
                    lines.Add("Step into a portal and the map opens. Choose where to go, then Travel.");
                    lines.Add("No portal takes you out of a battle.");
                    // DuelsNow adds at most one note, about the player's own pending battles.
                    DuelsNow(state, notes);
                    break;
                case GuidePage.ClanBattles:
                    title = "Clan Battles";
                    lines.Add("Your clan against another clan, with a wager on the outcome.");
                    lines.Add("");
                    lines.Add("#Before you start");
                    lines.Add("Clan battles are arranged at a cartography table on your clan's own land. One player uses a table at a time.");
                    lines.Add("Only an officer or the leader may challenge another clan, answer a challenge or commence.");
                    lines.Add("");
                    lines.Add("#Challenge a clan");
                    lines.Add("1. Opponent: select the clan and press Next. A clan without a cartography table cannot be challenged.");
                    lines.Add("2. Team: set how many fighters each clan brings and select yours, then press Next. Select nobody and your clan's first able members are taken when the battle starts.");
                    lines.Add("3. Wager: pick items from your inventory and set how many of each, or wager nothing. Equipped items and trinkets cannot be wagered, and an amount of zero takes an item out.");
                    lines.Add("4. Press Confirm challenge. The items stay in your inventory until then, and Cancel throws the challenge away.");
                    lines.Add("Each step opens under the last. Back returns to an earlier one, where your choices can still be changed.");
                    lines.Add("Until they answer, Withdraw calls the challenge off, and its wager waits under Claim items.");
                    lines.Add("");
                    lines.Add("#Answer a challenge");
                    lines.Add("A challenge shows the challenger's wager. Press Prepare answer to choose your fighters and your own wager, then Confirm challenge, or press Decline.");
                    lines.Add("The challenger then sees your wager and takes it or walks away.");
                    lines.Add("");
                    lines.Add("#The battle");
                    lines.Add("When both clans press Commence, your fighters are taken to the battlefield. Until the battle starts either clan can Cancel, and both wagers go back.");
                    lines.Add("The clan with the most kills takes both wagers. A draw sends each wager home.");
                    lines.Add("");
                    lines.Add("#Claim items");
                    lines.Add("Winnings and returned wagers wait at the table. Press Claim items, then pick an item and how many to take into your inventory.");
                    lines.Add("They are kept apart from the challenge you are preparing, and never go into a wager by themselves.");
                    // ClanBattlesNow decides from the clan's table and current battle whether any
                    // notes apply.
                    ClanBattlesNow(state, notes);
                    break;
    case GuidePage.Store:
                    title = "Viking Quartermaster";
                    lines.Add("What the Viking Quartermaster sells for your clan's Hacksilver, which the clan earns with its renown.");
                    lines.Add("");
                    lines.Add("#Upgrades");
                    lines.Add("Upgrades for the whole clan, each bought once or in steps. Its card shows what the clan has now and after buying it.");
                    lines.Add("");
                    lines.Add("#Trinkets");
                    lines.Add("Trinkets for any member of the clan. Choose on its card who it is for.");
                    lines.Add("");
                    lines.Add("#Collect");
                    lines.Add("Trinkets bought for you wait here until you collect them, standing by the Quartermaster.");
                    lines.Add("");
                    lines.Add("#Buying");
                    lines.Add("The leader and officers buy, standing by the Quartermaster. Pick an item to see it on the card.");
                    break;
    case GuidePage.Deeds:
                    title = "Deeds";
                    lines.Add("Deeds show your clan and you the next steps from the age you are in. The clan's age moves when its next boss falls to a member's, a tame's or a summon's blows.");
                    lines.Add("");
                    lines.Add("#Clan path");
                    lines.Add("Five steps for the whole clan, leading to the next boss. Each pays clan gold when turned in to the Warlord; all five pay more.");
                    lines.Add("");
                    lines.Add("#My path");
                    lines.Add("Five steps of your own for the clan's age. Each pays Coins when you turn it in to the Warlord.");
                    lines.Add("");
                    lines.Add("#This season");
                    lines.Add("War deeds dealt to Warbound clans each Monday, and a Blood Feud when a rival takes a base or a camp. They pay renown the moment they are done.");
                    lines.Add("");
                    lines.Add("#Follow");
                    lines.Add("Follow one deed and it shows under your minimap. Trophies are the only thing a deed asks you to give up; everything else is counted where it lies.");
                    break;
    case GuidePage.Warlord:
                    title = "Bjorn the Great";
                    lines.Add("The Warlord takes the clan's deeds and sells what its age allows, standing in the Sanctuary at the world spawn.");
                    lines.Add("");
                    lines.Add("#Deeds");
                    lines.Add("Turn in collects every ready deed at once. Hand in gives him trophies a deed asks for: your own deed first, then the clan path.");
                    lines.Add("");
                    lines.Add("#Armoury");
                    lines.Add("Gear of the clan's age and every age before, for your own Coins, at its first quality.");
                    lines.Add("");
                    lines.Add("#Workshop");
                    lines.Add("Crafting-station upgrades as kits, for clan gold, bought by the leader and officers. Carry a kit and its upgrade stands ready in your hammer costing only the kit; taking it down gives the kit back.");
                    lines.Add("");
                    lines.Add("#Sell");
                    lines.Add("He buys valuables exactly as Haldor does.");
                    lines.Add("");
                    lines.Add("#Clan gold");
                    lines.Add("Earned by the clan's deeds, and by Coins any member puts in a Clan Ward's store. It cannot be taken back out.");
                    break;
                case GuidePage.Hall:
                    title = "Milestones";
                    lines.Add("Your moshpit record and the milestones it earns.");
                    lines.Add("");
                    lines.Add("#Qualifying wins");
                    lines.Add("Every moshpit battle goes on your record. A win counts towards milestones as a qualifying win, up to a limit over the same player in a set time. The Battles rules give the numbers.");
                    lines.Add("");
                    lines.Add("#Milestones");
                    lines.Add("Each milestone gives a permanent combat reward and a permanent economic reward, and every one earned adds to the rest.");
                    lines.Add("The card beside the medallions shows what the selected milestone needs and what it gives. The ones you have earned shine; the rest are dark.");
                    lines.Add("Combat rewards are off during your own moshpit battles. Economic rewards never are.");
                    lines.Add("See what yours give in the Valheim Compendium, under Active effects. It opens from the inventory.");
                    lines.Add("");
                    lines.Add("#Opening the Hall");
                    lines.Add("Use the Hall of Champions button in the inventory, or the one on the Battles tab of the clan panel.");
                    break;
                case GuidePage.HallBoard:
                    title = "Leaderboard";
                    lines.Add("Every player's moshpit record, ranked.");
                    lines.Add("");
                    lines.Add("QW: qualifying wins. Ranked by qualifying wins, then career wins, then fewest losses.");
                    lines.Add("Your own row is highlighted.");
                    break;
                case GuidePage.HallClans:
                    title = "Clan Leaderboard";
                    lines.Add("Every clan's renown this season, best first, with the time the season has left.");
                    lines.Add("");
                    lines.Add("#Earning renown");
                    lines.Add("Raids, holding Odin-Sent Relics and clan battles earn renown. The Renown rules give the numbers.");
                    // The peaceful line appears only when both settings are on: renown limited to
                    // Warbound clans, and peaceful clans allowed at all.
                    if (cfg.renownWarboundOnly && cfg.peacefulClansEnabled) lines.Add("Peaceful clans don't earn renown. Enter the War to be ranked.");
                    lines.Add("");
                    lines.Add("#Ranking");
                    // renownMinimumToPlace is printed as set; 100 gives "Clans need 100 renown to
                    // place."
                    lines.Add("Ranked by renown, then raids won and held, then whoever reached it first. Clans need " + cfg.renownMinimumToPlace + " renown to place.");
                    lines.Add("Clans shown dimmed have not reached it yet.");
                    lines.Add("Bonus is a clan's season reward against creatures, earned by finishing in the top 3.");
                    lines.Add("");
                    lines.Add("#Seasons");
                    lines.Add("Seasons run from Monday to Monday, 00:00 UTC. Renown only counts while a season runs, and every clan starts each season at nothing.");
                    lines.Add("The top three at a season's end take a bonus against creatures for the next season, which grows while a clan keeps finishing in the top three. The champion wears a crown beside its tag.");
                    lines.Add("Earlier seasons are in the Season Log, under Logs.");
                    lines.Add("");
                    lines.Add("#Opening the Hall");
                    lines.Add("Use the Hall of Champions button in the inventory, or the one on the Battles tab of the clan panel.");
                    break;
                case GuidePage.SeasonLog:
                    title = "Season Log";
                    lines.Add("The final rankings of the last three seasons, newest first.");
                    lines.Add("");
                    lines.Add("Each clan shows under the name it had then. The champion wears the crown; clans shown dimmed did not have the renown to place.");
                    break;
                case GuidePage.TradeLog:
                    title = "Trade Log";
                    lines.Add("Everything your clan's trading has done, newest first: offers, deals, caravans, and routes opened and closed.");
                    lines.Add("");
                    lines.Add("A delivered caravan leaves the Trade tab after a while, but stays here.");
                    break;
                case GuidePage.RaidLog:
                    title = "Raid Log";
                    lines.Add("Every raid your clan has fought, attacking or defending, newest first.");
                    lines.Add("");
                    lines.Add("Each line shows the clan you fought, what you fought over and how it ended.");
                    break;
                case GuidePage.BattleLog:
                    title = "Battle Log";
                    lines.Add("Your own moshpit battles, newest first: who you fought, where, and how it ended.");
                    lines.Add("");
                    lines.Add("Clan battles are not listed here.");
                    break;
                case GuidePage.BossHistory:
                    title = "Boss History";
                    lines.Add("Every boss defeated on this server, newest first.");
                    lines.Add("");
                    lines.Add("Each shows the day it fell, who was there, and which relics it sent.");
                    break;
                default:
                    // The title comes from RuleTabNames indexed by the current _ruleTab, so that
                    // array needs an entry for every RuleTab value, in enum order, or the index
                    // fails.
                    title = RuleTabNames[(int)_ruleTab];
                    lines.Add("The rules of this server, with the numbers its owner has set.");
                    lines.Add("");
                    // RuleSummary supplies the lead line for the same tab whose name became the
                    // title.
                    lines.Add(RuleSummary(_ruleTab));
                    lines.Add("");
                    lines.Add("Pick another section above to read it.");
                    break;
            }
            // Detail not worth a permanent line: printed only while it applies.
            if (notes.Count > 0) { lines.Add(""); lines.Add("#Right now"); foreach (var n in notes) lines.Add(n); }
            // Lines are only appended, never cleared, so a list passed in again keeps its earlier
            // contents ahead of this page's text.
            return title;
        }

        /// <summary>
        /// Clans is the default branch, so any tab not matched above, Clans included, gets the
        /// Clans summary.
        /// </summary>
        private static string RuleSummary(RuleTab tab)
        {
            switch (tab)
            {
                case RuleTab.Combat: return "Combat: who can hurt whom, and how hard.";
                case RuleTab.Territory: return "Territory: what Clan Wards and Outposts claim, and where they may stand.";
                case RuleTab.Raids: return "Raids: how raids start, how capture works, and what the winner takes.";
                case RuleTab.Ravens: return "Ravens: how Scout Ravens search for enemy bases, and what they cost.";
                case RuleTab.Trade: return "Trade: trade posts, routes, offers and caravans.";
                case RuleTab.Relics: return "Relics: how relics are sent, guarded, carried and lost.";
                case RuleTab.Battles: return "Battles: how moshpit battles are challenged, fought and lost.";
                case RuleTab.Renown: return "Renown: what earns it, how seasons run, and what the best clans take.";
                case RuleTab.Store: return "Store: what Hacksilver buys at the Viking Quartermaster, and who may spend it.";
                case RuleTab.Deeds: return "Deeds: how the clan's age moves, what deeds pay, and what the Warlord sells.";
                case RuleTab.Characters: return "Characters: which characters may join this server.";
                default: return "Clans: how clans are founded and run, and what becomes of an abandoned one.";
            }
        }

        /// <summary>
        /// Each check below is independent, so colour, peaceful, protection and raid notes can
        /// appear together.
        /// </summary>
        private static void RosterNow(SyncClan clan, ClanStateView state, List<string> now)
        {
            if (clan == null) return;
            var cl = ClanClient.Instance;
            // Rank only changes the wording of the colour note, since only the leader can take a
            // colour.
            var leader = cl.MyRankAtLeast(ClanRank.Leader);
            // A colourId that ClanColours does not recognise is treated as no colour.
            if (!ClanColours.IsColour(clan.colourId))
                now.Add(leader ? "<color=orange>This clan has no colour yet.</color>  Take one so your Wards and your people can be told apart on sight."
                               : "<color=orange>This clan has no colour yet.</color>  Only the leader can take one.");
            // The two peaceful notes exclude each other: one needs warbound true, the other false,
            // and both need peaceful clans enabled.
            if (cl.Rules.peacefulClansEnabled && clan.warbound && !state.meCombatant) now.Add("Your clan is Warbound, but you remain peaceful. You can gather, build, trade, and supply your clan, but cannot harm players, count in raids, enter raid territory, or carry relics.");
            if (cl.Rules.peacefulClansEnabled && !clan.warbound) now.Add("This clan is Peaceful. Its claims cannot be raided until the leader permanently enters the war.");
            // The time left is the server's figure minus the seconds since that state arrived,
            // floored at zero and truncated to whole seconds. For example, 125 s reported with 5 s
            // elapsed gives 120. A remainder of 0.7 s truncates to 0 and shows no note.
            var wait = (long)Mathf.Max(0f, state.raidCooldownLeft - WarMap.SinceState);
            // _guideTicks is raised only when this note is printed, as it is the one note here
            // holding a running countdown.
            if (wait > 0) { _guideTicks = true; now.Add("Post-raid protection: " + ClanWars.Server.ClanServer.FormatSeconds(wait) + " remaining. Your clan may initiate a raid immediately, but doing so ends this protection."); }
            // Any raid that RaidLocking returns for this clan's id prints the lock note; null
            // means none.
            var raid = cl.RaidLocking(clan.id);
            if (raid != null) now.Add("<color=#FF6060>Raid under way:</color> no leaving, kicking, disbanding or new members until it ends.");
        }

        /// <summary>
        /// Builds one advice line for a raid, worded for the defender or the attacker, using the
        /// capture radius of the kind of base raided.
        /// </summary>
        private static string RaidTactics(UiRaid raid)
        {
            var cl = ClanClient.Instance;
            var thing = raid.onOutpost ? "Flag" : "Ward";
            // Outposts and Wards have separate radii in the rules. The chosen radius is rounded to
            // whole metres, so 14.6 prints as 15.
            var m = Mathf.RoundToInt(raid.onOutpost ? cl.Rules.outpostCaptureRadius : cl.Rules.captureRadius);
            // Only the defending side gets the wind-back advice; the attacking side falls through
            // to the line below.
            if (!raid.weAreAttacker)
                return "Outnumber them within " + m + " m of your " + thing + " to wind the capture back until the clock runs out.";
            // captureTotal is the full control time a capture needs, not the time left, formatted
            // by the server's seconds formatter.
            return "Hold the " + m + " m zone around their " + thing + " with more players than they have. Full capture takes " + ClanWars.Server.ClanServer.FormatSeconds(raid.captureTotal) + " of control; siege engines and war hammers breach walls fastest.";
        }

        /// <summary>
        /// A battle already accepted or being fought takes precedence. A waiting outgoing challenge
        /// is mentioned only when there is no such battle, so at most one note is added.
        /// </summary>
        private static void DuelsNow(ClanStateView state, List<string> now)
        {
            // Only challenges this player sent and that are still unanswered count; incoming
            // challenges produce no note here.
            var challengeWaiting = state.battles.Any(b => b.outgoing && b.state == (int)BattleState.Challenged);
            // Accepted and Fighting both count as a battle still to fight.
            if (state.battles.Any(b => b.state == (int)BattleState.Accepted || b.state == (int)BattleState.Fighting))
                now.Add("You already have a battle to fight. Fight it, or call it off below, before challenging again.");
            else if (challengeWaiting) now.Add("You already have a challenge waiting for an answer. Cancel it below to send another.");
        }

        /// <summary>Notes for the clan battles guide page, by the clan's table and its current battle.</summary>
        private static void ClanBattlesNow(ClanStateView state, List<string> now)
        {
            var cl = ClanClient.Instance;
            // Nothing is said when clan battles are off or the player has no clan id; an empty id
            // counts the same as null.
            if (!cl.Rules.clanBattlesEnabled || string.IsNullOrEmpty(state.clanId)) return;
            // The submitting note is checked before the table, so it still shows when the table
            // check ends early.
            if (_battleSubmitting) now.Add("Closing this panel will not cancel a submitted confirmation.");
            // Without a table, the two table notes are the last; the battle state is not
            // consulted.
            if (!state.hasTable)
            {
                now.Add("Your clan has no cartography table on its own land.");
                now.Add("Build one inside a Clan Ward's claim or an Outpost camp: clan battles are arranged there.");
                return;
            }
            var b = state.clanBattle;
            // With no current clan battle there is nothing more to add.
            if (b == null) return;
            // This note is only for the challenging side, once the other clan has countered.
            if (b.state == (int)ClanBattleState.Countered && b.outgoing) now.Add("Take it and the battle is set. Walk away and both wagers go back, to be claimed at each clan's table.");
            // Respawn seconds are rounded for display, so 9.6 shows as 10.
            if (b.state == (int)ClanBattleState.Accepted) now.Add("When both clans commence, your fighters are taken to a field of the age both clans have reached, each clan on its own guarded ground at one end of it. Nothing is lost there: no items, no skills. A fighter who falls waits " + Mathf.RoundToInt(cl.Rules.clanBattleRespawnSeconds) + " seconds on your ground, then is back in the battle.");
        }

        /// <summary>Every page the hall holds, in the order the arrows turn them. Only
        /// pages the server has switched on are offered; the rest stay out of reach.</summary>
        private static List<HallView> HallViews()
        {
            // The list order is the arrow order: Ladder, Board, then Clans. With honours and
            // renown both off the list is empty, so callers must handle zero views.
            var list = new List<HallView>();
            // Ladder and Board appear or vanish together under the Honours switch.
            if (ClanClient.Instance.Honours.Enabled) { list.Add(HallView.Ladder); list.Add(HallView.Board); }
            if (ClanClient.Instance.Rules.renownEnabled) list.Add(HallView.Clans);
            return list;
        }

        /// <summary>Opens the hall on its clan leaderboard, opening the panel if it is shut.
        /// Resetting the watch time asks the server for a fresh ranking at once.</summary>
        public static void OpenClanLeaderboard()
        {
            // Runs LeaveStore first, as OpenHall also does, before switching into hall mode.
            LeaveStore();
            _hallView = HallView.Clans;
            _hallMode = true;
            // Scroll goes back to the top and _dirty is set, the same pair every hall page change
            // in this file sets.
            _scroll = 0;
            _dirty = true;
            // A watch time of zero is never ahead of Time.time, so WatchHall's throttle lets its
            // next call send a request straight away.
            _hallWatchAt = 0f;
            // The panel is shown only when hidden, so an open panel just changes page.
            if (!IsVisible) ShowPanel();
        }

        /// <summary>
        /// Unlike OpenClanLeaderboard, keeps the current _hallView and clears _hallPick, so the
        /// hall reopens on its last page with nothing selected.
        /// </summary>
        public static void OpenHall()
        {
            LeaveStore();
            _hallMode = true;
            _hallPick = null;
            _scroll = 0;
            _dirty = true;
            _hallWatchAt = 0f;
            if (!IsVisible) ShowPanel();
        }

        /// <summary>Turns the hall page one step, the way the arrows do.</summary>
        private static void TurnHallView(int step)
        {
            // The view list is rebuilt on every turn, so it follows the current server switches.
            // With no view enabled the turn does nothing.
            var views = HallViews();
            if (views.Count == 0) return;
            // IndexOf gives -1 when the current view is no longer offered, and the clamp treats
            // that as the first view.
            int at = Mathf.Max(0, views.IndexOf(_hallView));
            // The double modulo keeps the index in range for a negative step. With 3 views, at
            // index 0 with step -1, (-1 % 3 + 3) % 3 = 2, the last view. At index 2 with step 1 it
            // wraps to 0.
            _hallView = views[((at + step) % views.Count + views.Count) % views.Count];
            _scroll = 0;
            _dirty = true;
            PageTurned();
        }

        /// <summary>Keeps the hall, or the season log, up to date while it is shown.
        /// Throttled to one request every eight seconds; other tabs send nothing.</summary>
        private static void WatchHall()
        {
            // The season log counts only outside hall mode, on the Logs tab with its Seasons
            // sub-tab selected.
            bool inLog = !_hallMode && _tab == Tab.Logs && _logTab == LogTab.Seasons;
            // Nothing is sent unless the hall or the season log is showing, and never before
            // _hallWatchAt.
            if ((!_hallMode && !inLog) || Time.time < _hallWatchAt) return;
            // The hall is watched only if honours or renown is enabled; the season log is watched
            // regardless of those switches.
            if (!inLog && !ClanClient.Instance.Honours.Enabled && !ClanClient.Instance.Rules.renownEnabled) return;
            // The next allowed time is set before the request goes out, so every call until then
            // returns early.
            _hallWatchAt = Time.time + HallWatchEvery;
            // hall_watch is sent with an empty argument list.
            ClanClient.Instance.Send("hall_watch", new List<string>());
        }

        /// <summary>A medallion's sprite, by its key.</summary>
        private static Sprite Medallion(string key) => ClanArt.LoadSprite("ui/milestones/" + key + ".png");
    }
}
