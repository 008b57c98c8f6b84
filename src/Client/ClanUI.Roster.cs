/*
 * Builds the clan window's roster, clanless and diplomacy pages by adding row callbacks to a list;
 * each callback draws one row when later called with its y position. BuildRoster hands over to
 * BuildClanless when the player has no clan. Player actions go out through Cmd as a command name
 * with string arguments. Static window state (_invitePicker, _colourPicker, _confirming, the
 * create fields) decides which variant of a page is built, and handlers set _dirty after changing
 * it. ConfirmBtn gives irreversible actions a two-press confirm, keyed by a string id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Client
{
    public static partial class ClanUI
    {
        // ------------------------------------------------------------------ roster
        private static void BuildRoster(List<Action<float>> rows, SyncClan clan, ClanStateView state)
        {
            // Read once per build; every row closure below captures this instance and the flags
            // computed from it.
            ClanClient client = ClanClient.Instance;
            // With no clan the clanless page is built instead, and none of the roster rows are
            // added.
            if (clan == null) { BuildClanless(rows, state); return; }

            bool officer = client.MyRankAtLeast(ClanRank.Officer);
            bool leader = client.MyRankAtLeast(ClanRank.Leader);
            // A cap of zero or less means no limit, so `full` stays false. With cap 10 and 10
            // members, full is true, the Invite button is disabled and the counter reads "10 /
            // 10".
            int cap = client.MemberLimit(clan);
            bool full = cap > 0 && clan.members.Count >= cap;
            // Counts members flagged online at build time; the header does not change until the
            // next build.
            int online = clan.members.Count(m => m.online);

            PageHead(rows, "longhouse", "Clan Roster", new[]
            {
                cap > 0 ? new Counter(clan.members.Count + " / " + cap, "members") : new Counter(clan.members.Count, "ui.counter.members"),
                new Counter(online + "", "online"),
            });

            // When peaceful clans are on, a warbound clan's non-combatant may join the war.
            bool joinWar = client.Rules.peacefulClansEnabled && clan.warbound && !state.meCombatant;
            // A leader of a clan that is not warbound may enter it into the war.
            bool enterWar = client.Rules.peacefulClansEnabled && !clan.warbound && leader;
            // The colour row is added only when it has something to show: a valid colour or one of
            // the two war buttons.
            if (ClanColours.IsColour(clan.colourId) || joinWar || enterWar)
            {
                rows.Add(y =>
                {
                    // Checked again inside the row because the row may exist only for a war
                    // button.
                    if (ClanColours.IsColour(clan.colourId))
                    {
                        Txt(y + 8, 0f, 120f, GuidePad, "Clan colour", Caption, 13f, TextAlignmentOptions.TopLeft);
                        // Colour ids are 1-based, so id 3 reads All[2]; the IsColour check above
                        // keeps the index in range.
                        Swatch(y, 132f, ClanColours.All[clan.colourId - 1].Colour, true, true);
                        LocalizationRuntime.SetTypedText(Label(y, 166f, 200f, "", UiStyle.Parchment), "ui.clanui.text_96fa3340",
                            "<color={colour_hex}>{colour_name}</color>",
                            new Dictionary<string, LocalizedArgument>
                            {
                                ["colour_hex"] = LocalizedArgument.Literal(ClanColours.HexOf(clan.colourId)),
                                ["colour_name"] = LocalizedArgument.Term(ClanColours.NameOf(clan.colourId), "clan.colour."),
                            });  // the clan's own colour, read from the namespaced clan.colour. table.
                        // Toggling flips _colourPicker and sets _dirty, so the next build adds or
                        // drops the picker rows below.
                        if (leader) Btn(y, 372f, 120f, _colourPicker ? "Close" : "Change", () => { _colourPicker = !_colourPicker; _dirty = true; });
                    }

                    // Each permanent war action behind its own confirm.
                    if (joinWar) ConfirmBtn(y, 568f, 240f, "join_war", "Join the War (permanent)", "Confirm joining the war?", () => Cmd("join_war"), UiStyle.Rival);
                    else if (enterWar) ConfirmBtn(y, 568f, 240f, "enter_war", "Enter the War (permanent)", "Confirm entering the war?", () => Cmd("enter_war"), UiStyle.Rival);
                });
            }
            // A clan with a colour shows the picker only while the leader has toggled it open. A
            // clan without one always shows it to the leader, starting from colour 0.
            if (leader && ClanColours.IsColour(clan.colourId) && _colourPicker)
                // Changing: the picker closes after a pick.
                BuildColourPicker(rows, "Change clan colour", clan.colourId, clan.emblemId,
                    id => { Cmd("colour", id.ToString(CultureInfo.InvariantCulture)); _colourPicker = false; },
                    ownClanId: clan.id);
            else if (leader && !ClanColours.IsColour(clan.colourId))
                // Taking one when the clan has none: the emblem stays.
                BuildColourPicker(rows, "Take a clan colour", 0, clan.emblemId,
                    id => Cmd("colour", id.ToString(CultureInfo.InvariantCulture)), ownClanId: clan.id);


            // The banner: the leader may choose one; until it is, the card says so.
            if (ClanEmblems.IsEmblem(clan.emblemId) || leader)
                rows.Add(y =>
                {
                    // Shown when an emblem is chosen, or to the leader even when none is chosen,
                    // so the leader can choose one.
                    Txt(y + 8, 0f, 120f, GuidePad, "Clan emblem", Caption, 13f, TextAlignmentOptions.TopLeft);
                    EmblemIcon(y, 132f, 24f, clan.emblemId, clan.colourId);
                    bool chosen = ClanEmblems.IsEmblem(clan.emblemId);
                    Label(y, 166f, 200f, chosen ? ClanEmblems.NameOf(clan.emblemId) : "None chosen",
                        chosen ? UiStyle.Parchment : UiStyle.Dim);
                    if (leader) Btn(y, 372f, 120f, chosen ? "Change" : "Choose",
                        () => OpenEmblemPicker(clan.emblemId, clan.colourId,
                            id => Cmd("emblem", id.ToString(CultureInfo.InvariantCulture)), clan.id));
                });

            // A raid involving the clan, or a fought clan battle, holds membership: no kicks while one locks.
            bool raidLocked = client.RaidLocking(clan.id) != null;
            // An arranged clan battle blocks disbanding and a last member's leaving.
            bool battleArranged = state.clanBattle != null;
            // Checked only when a battle is arranged, so a null clanBattle is never read; the
            // state is compared as an int.
            bool battleFought = battleArranged && state.clanBattle.state == (int)ClanBattleState.Fought;

            // A non-null _invitePicker switches the page to invite mode. The members table and the
            // leave and disband row are not built, because every path in this block returns.
            if (_invitePicker != null)
            {
                // Clanless players only.
                _invitePicker = state.onlinePlayers.Where(p => string.IsNullOrEmpty(p.clanTag)).ToList();
                // Back clears the picker and sets _dirty, which returns the page to the member
                // list.
                Section(rows, "people", "Invite a player", null, "Back", () => { _invitePicker = null; _dirty = true; }, width: 150f, noteLiteral: true);
                // A player may also be invited by typed name.
                rows.Add(y =>
                {
                    // Typed names are limited to 32 characters; InviteTypedName reads _inviteName
                    // when pressed.
                    Field(y, 0f, 380f, _inviteName, v => _inviteName = v, 32, "player name");
                    Btn(y, 394f, 120f, "Invite", InviteTypedName, UiStyle.OwnClan);
                });
                Spacer(rows, 10f);
                // Returns after the empty card, so the typed-name row above remains usable even
                // when nobody is listed.
                if (_invitePicker.Count == 0) { EmptyCard(rows, "people", "Nobody without a clan is online right now."); return; }
                TableHead(rows, new Col("Online and clanless", 34f, 500f));
                for (int i = 0; i < _invitePicker.Count; i++)
                {
                    UiPlayer candidate = _invitePicker[i];
                    TableLine(rows, i, i == _invitePicker.Count - 1, y =>
                    {
                        Dot(y, CardPad, true);
                        Label(y, 34f, 420f, Names.Caps(candidate.name), UiStyle.Parchment, true);
                        // Inviting sends the name as typed on the server list and leaves invite
                        // mode by clearing the picker.
                        Btn(y, 674f, 120f, "Invite", () => { Cmd("invite", candidate.name); _invitePicker = null; }, UiStyle.OwnClan);
                    });
                }
                return;
            }

            // Only officers get the Invite action, and it is disabled when the clan is full.
            // Pressing it keeps the roster tab, resets scroll and enters invite mode.
            Section(rows, "people", "Members", full ? "Clan full" : null,
                officer ? "Invite" : null, () => { _tab = Tab.Roster; _scroll = 0; ShowInvitePicker(); }, UiStyle.OwnClan, enabled: !full, width: 130f);

            TableHead(rows,
                new Col("Member", 34f, 270f), new Col("Rank", 316f, HeaderW),
                new Col("Status", 400f, 100f));

            // Highest rank first, then by name.
            List<SyncMember> members = clan.members
                .OrderByDescending(m => m.rank).ThenBy(m => m.name).ToList();
            // Rows follow the sorted copy, highest rank first and then by name; clan.members
            // itself is left unsorted.
            for (int i = 0; i < members.Count; i++)
            {
                SyncMember member = members[i];
                // With no local player, no row counts as the player's own.
                bool isMe = Player.m_localPlayer != null && member.playerId == Player.m_localPlayer.GetPlayerID();
                TableLine(rows, i, i == members.Count - 1, y =>
                {
                    Dot(y, CardPad, member.online);
                    Label(y, 34f, 270f, Names.Caps(member.name) + (isMe ? "  <color=#9A8C74>(you)</color>" : ""), UiStyle.Parchment, !isMe);
                    Label(y, 316f, HeaderW, RankName((ClanRank)member.rank), member.rank == (int)ClanRank.Leader ? Bright : UiStyle.Parchment);
                    Label(y, 400f, 100f, member.online ? "Online" : "Offline", member.online ? UiStyle.Online : UiStyle.Offline);

                    // The player's own row gets no action buttons.
                    if (isMe) return;
                    // Buttons are laid out right to left from x 794, each taking its width and
                    // then a 6px gap. For a leader viewing an officer, Kick sits at 714, Demote at
                    // 616 and Make leader at 506.
                    float left = 794f;
                    // Kick is offered only against a strictly lower rank than the viewer's own,
                    // and it is disabled while a raid locks the clan or a clan battle has been
                    // fought.
                    if (officer && member.rank < client.State.myRank)
                    { left -= 80f; Btn(y, left, 80f, "Kick", () => Cmd("kick", MemberId(member)), UiStyle.Rival, enabled: !raidLocked && !battleFought); left -= 6f; }
                    if (leader && member.rank == (int)ClanRank.Officer)
                    { left -= 92f; Btn(y, left, 92f, "Demote", () => Cmd("demote", MemberId(member))); left -= 6f; }
                    // The member's current rank goes with the promote command as an
                    // invariant-culture string, for example "1".
                    string shownRank = member.rank.ToString(CultureInfo.InvariantCulture);
                    // Promoting an officer is the make-leader step and sits behind a confirm;
                    // lower ranks get a plain Promote. Both send the same "promote" command.
                    if (leader && member.rank == (int)ClanRank.Officer)
                    { left -= 104f; ConfirmBtn(y, left, 104f, "make_leader:" + MemberId(member), "Make leader", "Make leader?", () => Cmd("promote", MemberId(member), shownRank)); }
                    else if (leader && member.rank < (int)ClanRank.Officer)
                    { left -= 96f; Btn(y, left, 96f, "Promote", () => Cmd("promote", MemberId(member), shownRank)); }
                });
            }

            // True for zero or one member.
            bool alone = clan.members.Count <= 1;
            // A raid, or a fought clan battle, holds the clan together: no leaving, and no disbanding while one runs.
            bool canLeave = !raidLocked && !battleFought && (alone ? !battleArranged : (!leader));

            Divider(rows, 30f);
            rows.Add(y =>
            {
                // Leave and disband are right-aligned from the page width, with disband outermost
                // when shown.
                float x = PageW;
                // Disband is disabled during a raid lock or an arranged battle; a fought battle
                // counts, since fought implies arranged.
                if (leader) { x -= 150f; ConfirmBtn(y, x, 150f, "disband", "Disband", "Confirm disband?", () => Cmd("disband"), UiStyle.Rival, enabled: !raidLocked && !battleArranged); x -= 8f; }
                // A lone member's Leave ends the clan, so it takes a confirm; otherwise it is a
                // plain button.
                if (alone) { x -= 220f; ConfirmBtn(y, x, 220f, "leave", "Leave", "Leave and end the clan?", () => Cmd("leave"), enabled: canLeave); }
                else { x -= 150f; Btn(y, x, 150f, "Leave", () => Cmd("leave"), enabled: canLeave); }
            });
            // The Discord invite board, beneath the member list.
            BuildDiscordSection(rows, state);

        }

        /// <summary>
        /// Two-press button: the first press arms `id` for ConfirmSeconds and swaps the label to
        /// the question, and a second press inside that window runs `act`. Only one id can be armed
        /// at a time, because _confirming is a single static.
        /// </summary>
        private static void ConfirmBtn(float y, float x, float w, string id, string label, string question, Action act, Color? colour = null, bool enabled = true)
        {
            // A disabled button never shows the armed question, even if its id is armed.
            bool armed = enabled && _confirming == id && Time.unscaledTime < _confirmUntil;
            Btn(y, x, w, armed ? question : label, () =>
            {
                // Checked again at click time, because the window may have run out after the row
                // was drawn.
                if (_confirming == id && Time.unscaledTime < _confirmUntil)
                {
                    // A press too soon after arming is ignored, and the armed state stays as it
                    // is.
                    if (Time.unscaledTime - _confirmArmedAt < ConfirmGapSeconds) return;  // the same press never lands on both stages
                    _confirming = null; act();
                }
                else { _confirming = id; _confirmArmedAt = Time.unscaledTime; _confirmUntil = Time.unscaledTime + ConfirmSeconds; }
                // Sets _dirty so the label switches between the action and the question on the
                // next build.
                _dirty = true;
            }, colour, enabled);
        }

        // ------------------------------------------------------------------ clanless

        private static void BuildClanless(List<Action<float>> rows, ClanStateView state)
        {
            ClanClient client = ClanClient.Instance;
            // Copied to a list once; the count, the invitation lookups and the table below all use
            // this same snapshot.
            List<SyncClan> clans = client.AllClans().ToList();
            PageHead(rows, "longhouse", "Clans", new[] { new Counter(clans.Count, "ui.counter.clans"), });

            if (state.invitations.Count > 0)
            {
                Section(rows, "people", "Invitations", width: 150f, noteLiteral: true);
                TableHead(rows, new Col("Clan", CardPad, 120f), new Col("Name", 150f, 320f));
                for (int i = 0; i < state.invitations.Count; i++)
                {
                    UiAllyOffer invite = state.invitations[i];
                    // The invitation is matched to a clan by tag. When no clan has that tag, Join
                    // stays enabled, and the state is left to the server.
                    SyncClan target = clans.FirstOrDefault(c => c.tag == invite.tag);
                    int cap = target != null ? client.MemberLimit(target) : 0;
                    // A known clan is joinable only when no raid locks it and it has room. With
                    // cap 8 and 8 members, Join is disabled.
                    bool joinable = target == null || (client.RaidLocking(target.id) == null && (cap <= 0 || target.members.Count < cap));
                    TableLine(rows, i, i == state.invitations.Count - 1, y =>
                    {
                        Label(y, CardPad, 120f, client.DecoratedTag(invite.tag), UiStyle.OwnClan);  // tag in clan colour, carrying the clan's own emblem
                        Label(y, 150f, 320f, invite.name, UiStyle.Parchment, true);
                        Btn(y, 568f, 110f, "Join", () => Cmd("join", invite.tag), UiStyle.OwnClan, enabled: joinable);
                        Btn(y, 684f, 110f, "Decline", () => Cmd("decline_invite", invite.tag), UiStyle.Rival);
                    });
                }
            }

            Section(rows, "longhouse", "Found a clan", width: 150f, noteLiteral: true);

            // Create: one command with tag, name, the chosen colour, and the chosen emblem.
            // The found action is disabled until a colour and an emblem are both chosen.
            rows.Add(y =>
            {
                _drawingRow.Placed = true;
                // The tag field's maximum length comes from TagLimit, so it follows the server's
                // rules.
                Field(y, 0f, 90f, _createTag, v => _createTag = v, TagLimit(), "Tag");
                Field(y, 102f, 180f, _createName, v => _createName = v, 32, "Name");
                ColourField(y, 294f, 170f, _createColour, _createEmblem, id => _createColour = id);
                EmblemField(y, 476f, 170f, _createEmblem, _createColour, id => _createEmblem = id);
                // Founding stays disabled until both a valid colour and a valid emblem are picked.
                Btn(y, 658f, 150f, "Found clan", FoundClan, UiStyle.OwnClan, enabled: ClanColours.IsColour(_createColour) && ClanEmblems.IsEmblem(_createEmblem));
            });

            // The Discord invite board.
            BuildDiscordSection(rows, state);

            Section(rows, "people", "Clans on this server", width: 150f, noteLiteral: true);
            // An empty server shows a card in place of the table.
            if (clans.Count == 0) EmptyCard(rows, "longhouse", "No clan has been founded yet.");
            else
            {
                TableHead(rows, new Col("Clan", CardPad, 120f), new Col("Name", 150f, 360f), new Col("Members", 530f, 200f));
                for (int i = 0; i < clans.Count; i++)
                {
                    SyncClan other = clans[i];
                    TableLine(rows, i, i == clans.Count - 1, y =>
                    {
                        // Each clan's tag is coloured by its relation to the viewer, through
                        // RelationColour.
                        Label(y, CardPad, 120f, client.DecoratedTag(other.tag), RelationColour(other));
                        Label(y, 150f, 360f, other.name, UiStyle.Parchment, true);
                        Label(y, 530f, 200f, MemberCount(other.members.Count), UiStyle.Dim);
                    });
                }
            }
        }

        /// <summary>
        /// The count is formatted through the localization runtime under the "members" key, rather
        /// than by joining a string.
        /// </summary>
        private static string MemberCount(int n) => ClanWars.I18n.LocalizationRuntime.Count(n, "members");

        private static int TagLimit()
        {
            // The tag length bound comes from the server's rules (at least 1, the field offering at most 16 unless the minimum is higher),
            // so an admin's change applies. The server decides.
            SyncConfig rules = ClanClient.Instance.Rules;
            // The field's maximum is raised to the rules' minimum when that is higher. With
            // minTagLength 0 and maxTagLength 5, the result is max(1, min(5, TagFieldMost)), which
            // is 5 whenever TagFieldMost is at least 5.
            return Mathf.Max(Mathf.Max(1, rules.minTagLength), Mathf.Min(rules.maxTagLength, TagFieldMost));
        }

        private static void ShowInvitePicker()
        {
            // The empty list only switches BuildRoster into invite mode, where it is refilled from
            // the online players.
            _invitePicker = new List<UiPlayer>();
            _inviteName = "";
            _scroll = 0;
            _dirty = true;
        }

        // Invite by typed name: the command resolves it on the server.
        private static void InviteTypedName()
        {
            // A null or whitespace-only name prints a hint and sends nothing.
            string typed = (_inviteName ?? "").Trim();
            if (typed.Length == 0) { ClanClient.Print("<color=orange>Type the player's name first.</color>"); return; }
            Cmd("invite", typed);
            // After sending, the field is cleared and invite mode is left.
            _inviteName = "";
            _invitePicker = null;
        }

        // ------------------------------------------------------------------ diplomacy

        private static void BuildDiplomacy(List<Action<float>> rows, SyncClan clan, ClanStateView state)
        {
            ClanClient client = ClanClient.Instance;
            // Without a clan the page is just a header and an explanatory card.
            if (clan == null)
            {
                PageHead(rows, "rings", "Diplomacy", null);
                EmptyCard(rows, "rings", "Join a clan before dealing with other clans.");
                return;
            }

            bool leader = client.MyRankAtLeast(ClanRank.Leader);
            // Ally ids that resolve to no known clan are dropped, so the counter and table show
            // only known allies.
            List<SyncClan> allies = clan.allies.Select(id => client.ClanById(id)).Where(c => c != null).ToList();
            // Every clan other than the viewer's own and its allies, including clans with a
            // pending offer.
            List<SyncClan> others = client.AllClans().Where(c => c.id != clan.id && !clan.allies.Contains(c.id)).ToList();
            PageHead(rows, "rings", "Diplomacy", new[]
            {
                new Counter(allies.Count, "ui.counter.allies"),
                new Counter(others.Count, "ui.counter.other_clans"),
            });

            Section(rows, "rings", "Allies", width: 150f, noteLiteral: true);
            if (allies.Count == 0) EmptyCard(rows, "rings", "No allies yet.");
            else
            {
                TableHead(rows, new Col("Clan", CardPad, 110f), new Col("Name", 140f, 250f), new Col("Trade route", 406f, 240f));
                for (int i = 0; i < allies.Count; i++)
                {
                    SyncClan ally = allies[i];
                    // The trade route is matched by ally tag; null means no route, which is shown
                    // dimmed.
                    UiRoute route = state.routes.FirstOrDefault(r => r.tag == ally.tag);
                    TableLine(rows, i, i == allies.Count - 1, y =>
                    {
                        Label(y, CardPad, 110f, client.DecoratedTag(ally.tag), UiStyle.Allied);
                        Label(y, 140f, 250f, ally.name, UiStyle.Parchment, true);
                        Label(y, 406f, 240f, route != null ? "route open - " + route.distance + "m" : "no trade route",
                            route != null ? UiStyle.Online : UiStyle.Dim);
                        // The confirm id carries the ally's tag, so each alliance's Break button
                        // arms on its own.
                        if (leader) ConfirmBtn(y, 664f, 130f, "unally:" + ally.tag, "Break", "Break alliance?", () => Cmd("unally", ally.tag), UiStyle.Rival);
                    });
                }
            }

            if (state.allyOffers.Count > 0)
            {
                Section(rows, "seal", "Alliance offers", width: 150f, noteLiteral: true);
                TableHead(rows, new Col("Clan", CardPad, 110f), new Col("Offer", 140f, 300f));
                for (int i = 0; i < state.allyOffers.Count; i++)
                {
                    UiAllyOffer offer = state.allyOffers[i];
                    // An offer whose tag matches no known clan counts as not raiding, so Accept
                    // stays enabled.
                    SyncClan target = client.AllClans().FirstOrDefault(c => c.tag == offer.tag);
                    // No alliance can be accepted while the two clans are raiding each other.
                    bool raiding = target != null && client.HasActiveRaid(clan.id, target.id, out _);
                    TableLine(rows, i, i == state.allyOffers.Count - 1, y =>
                    {
                        Label(y, CardPad, 110f, client.DecoratedTag(offer.tag), UiStyle.Clanless);
                        Label(y, 140f, 250f, offer.incoming ? "offers you an alliance" : "awaiting their answer",
                            offer.incoming ? UiStyle.Parchment : UiStyle.Dim);
                        if (raiding) Label(y, 400f, 150f, "<color=#FF6060>raid under way</color>", UiStyle.Dim);
                        // Leaders may accept or reject an incoming offer and withdraw their own
                        // outgoing one; other ranks see only the offer's status.
                        if (offer.incoming && leader)
                        {
                            Btn(y, 568f, 110f, "Accept", () => Cmd("ally", offer.tag), UiStyle.OwnClan, enabled: !raiding);
                            Btn(y, 684f, 110f, "Reject", () => Cmd("ally_reject", offer.tag), UiStyle.Rival);
                        }
                        else if (leader)
                            Btn(y, 684f, 110f, LocalizationRuntime.SourceText("ui.clanui.withdraw", null), () => Cmd("ally_withdraw", offer.tag), UiStyle.Rival);
                    });
                }
            }

            Section(rows, "compass", "Other clans", width: 150f, noteLiteral: true);
            // Returning here skips only the table, since this is the page's last section.
            if (others.Count == 0) { EmptyCard(rows, "compass", "No other clan has been founded yet."); return; }
            TableHead(rows, new Col("Clan", CardPad, 110f), new Col("Name", 140f, 250f), new Col("Members", 406f, 180f));
            for (int i = 0; i < others.Count; i++)
            {
                SyncClan other = others[i];
                // An offer in either direction with this clan hides the Offer alliance button, so
                // a second offer cannot be sent.
                bool pending = state.allyOffers.Any(o => o.tag == other.tag);
                // Worked out once per build; while the two clans raid each other, the member count
                // is replaced by a warning and offering an alliance is disabled.
                bool raiding = client.HasActiveRaid(clan.id, other.id, out _);
                TableLine(rows, i, i == others.Count - 1, y =>
                {
                    Label(y, CardPad, 110f, client.DecoratedTag(other.tag), UiStyle.Rival);
                    Label(y, 140f, 250f, other.name, UiStyle.Parchment, true);
                    Label(y, 406f, 180f, raiding ? "<color=#FF6060>raid under way</color>" : MemberCount(other.members.Count), UiStyle.Dim);
                    if (leader && !pending) Btn(y, 644f, 150f, "Offer alliance", () => Cmd("ally", other.tag), enabled: !raiding);
                });
            }
        }
    }
}
