/*
 * Builds the clan panel's Trade and Trade Log pages, and the offer composer that replaces the
 * Trade page while TradeComposer is open. Each Build method appends Action<float> closures to
 * rows, and each closure later draws one row at the y it is handed. Buttons either send a command
 * string through Cmd with an offer id, tag or post ids, or change TradeComposer's static state and
 * set _dirty so the page is built again. Beginning a composer also sets _scroll to 0 so it opens
 * at the top. Caravan statuses and log event names go through LocalizationRuntime keys. The popup
 * helpers at the end decide when the chest catalogue floats and write the open chest out as a
 * string so a change in it can be spotted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClanWars.Model;
using ClanWars.Server;
using ClanWars.I18n;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Client
{
    public static partial class ClanUI
    {
        /// <summary>
        /// Without a clan only a header and an empty card are built. With the composer open, only
        /// the composer is built. Otherwise the page has a header with four counters, then trade
        /// posts, routes, offers and caravans. Posts and routes show an empty card when they have
        /// nothing, while the offers and caravans sections are left out entirely when empty.
        /// </summary>
        private static void BuildTrade(List<Action<float>> rows, SyncClan clan, ClanStateView state)
        {
            var client = ClanClient.Instance;
            if (clan == null)
            {
                PageHead(rows, "crate", "Trade");
                EmptyCard(rows, "crate", "Join a clan to trade.");
                return;
            }

            // Computed once per build and captured by every row closure, so rank-gated buttons
            // follow the rank as it was when the page was last built.
            var isOfficer = client.MyRankAtLeast(ClanRank.Officer);

            if (TradeComposer.Open)
            {
                BuildComposer(rows, state, isOfficer);
                return;
            }

            // Ally ids are resolved to clans, dropping ids that resolve to null and any ally whose
            // tag already has a route. For example, allies A and B with a route to B leave only A
            // here, and B is listed once, as a route row.
            var allies = clan.allies
                .Select(client.ClanById)
                .Where(a => a != null && state.routes.All(r => r.tag != a.tag))
                .ToList();

            PageHead(rows, "crate", "Trade",
                counters: new[]
                {
                    new Counter(state.tradePosts.Count + " / " + state.maxTradePosts,
                        "trade posts"),
                    new Counter(state.routes.Count, "ui.counter.routes"),
                    new Counter(state.offers.Count, "ui.counter.offers"),
                    new Counter(state.deliveries.Count, "ui.counter.caravans"),
                });

            Section(rows, "crate", "Trade posts",
                state.tradePosts.Count + " / " + state.maxTradePosts);
            if (state.tradePosts.Count == 0)
            {
                EmptyCard(rows, "crate", "No trade posts yet.");
            }
            else
            {
                TableHead(rows, new Col("Name", CardPad, 290f), new Col("Coordinates", 320f, 150f));
                for (var i = 0; i < state.tradePosts.Count; i++)
                {
                    var post = state.tradePosts[i];
                    // TableLine gets the row index and whether it is the last row; the closure
                    // draws the cells at the row's y.
                    TableLine(rows, i, i == state.tradePosts.Count - 1, y =>
                    {
                        // A post with no name shows an italic placeholder, and the final flag
                        // passed to Label is true only when a real name exists.
                        var name = string.IsNullOrEmpty(post.name)
                            ? "<i>unnamed</i>"
                            : post.name;
                        Label(y, CardPad, 290f, name, UiStyle.Parchment,
                            !string.IsNullOrEmpty(post.name));
                        Label(y, 320f, 150f, post.x + ", " + post.z, UiStyle.Dim);

                        // Buttons are placed right to left from x 794. For an officer, Remove
                        // covers 684 to 794, a 6-unit gap follows, and Initiate trade starts at
                        // 518. For anyone else, Initiate trade starts at 634.
                        var right = 794f;
                        if (isOfficer)
                        {
                            right -= 110f;
                            // The remove command carries both halves of the post's id as strings,
                            // and the button's final flag is false for a locked post.
                            Btn(y, right, 110f, "Remove", () => Cmd(
                                "tradepost_remove", post.zdoUser.ToString(), post.zdoId.ToString()),
                                UiStyle.Rival, !post.locked);
                            right -= 6f;
                        }

                        right -= 160f;
                        // Opens the composer seeded with this post. The final flag is isOfficer,
                        // as with the other officer-only buttons.
                        Btn(y, right, 160f, "Initiate trade", () =>
                        {
                            TradeComposer.BeginFromPost(post.zdoUser, post.zdoId);
                            _scroll = 0;
                            _dirty = true;
                        }, UiStyle.OwnClan, isOfficer);
                    });
                }
            }

            Section(rows, "route", "Routes");
            // Both loops share one running row counter, so the last-row test must count allies and
            // routes together. With 2 allies and 1 route the rows are 0, 1 and 2, and only the
            // route row is marked last.
            var rowCount = allies.Count + state.routes.Count;
            if (rowCount == 0)
            {
                EmptyCard(rows, "route", "No routes yet.");
            }
            else
            {
                TableHead(rows, new Col("Ally", CardPad, 110f), new Col("Route", 140f, 380f));
                var row = 0;
                foreach (var a in allies)
                {
                    var ally = a;
                    // row++ runs at build time, so each closure keeps its own index rather than
                    // reading the counter when drawn.
                    var index = row++;
                    TableLine(rows, index, index == rowCount - 1, y =>
                    {
                        Label(y, CardPad, 110f, client.DecoratedTag(ally.tag), UiStyle.Allied);
                        Label(y, 140f, 380f, ally.name, UiStyle.Dim, true);
                        // Opening a route needs officer rank and at least one own trade post.
                        Btn(y, 654f, 140f, "Open route", () => Cmd("route", ally.tag),
                            UiStyle.OwnClan, isOfficer && state.tradePosts.Count > 0);
                    });
                }

                foreach (var r in state.routes)
                {
                    var route = r;
                    var index = row++;
                    TableLine(rows, index, index == rowCount - 1, y =>
                    {
                        Label(y, CardPad, 110f, client.DecoratedTag(route.tag), UiStyle.Allied);
                        // Shows the distance in metres and the one-way caravan time formatted by
                        // ClanServer.FormatSeconds.
                        Label(y, 140f, 360f,
                            route.distance + "m  -  caravan " + ClanServer.FormatSeconds(route.etaSeconds) + " each way",
                            UiStyle.Parchment);
                        // Non-officers see only the route details; this return ends just this
                        // row's draw closure.
                        if (!isOfficer)
                        {
                            return;
                        }

                        Btn(y, 518f, 130f, "New offer", () =>
                        {
                            TradeComposer.Begin(route.tag);
                            _scroll = 0;
                            _dirty = true;
                        });

                        // The confirmation key includes the route tag, so each route's Close
                        // button has its own key.
                        ConfirmBtn(y, 654f, 140f, "route_close:" + route.tag,
                            "Close route", "Close the route?", () => Cmd(
                                "route_close", route.tag), UiStyle.Rival);
                    });
                }
            }

            if (state.offers.Count > 0)
            {
                Section(rows, "exchange", "Offers");
                TableHead(rows,
                    new Col("#", CardPad, 50f),
                    new Col("Clan", 72f, 100f),
                    new Col("Terms", 180f, GuideW));
                for (var i = 0; i < state.offers.Count; i++)
                {
                    var offer = state.offers[i];
                    TableLine(rows, i, i == state.offers.Count - 1, y =>
                    {
                        _drawingRow.Placed = true;

                        Label(y, CardPad, 50f, "#" + offer.id, UiStyle.Dim, true);
                        Label(y, 72f, 100f, client.DecoratedTag(offer.otherTag), UiStyle.Allied);
                        // The same give and want fields are worded as "you get" for incoming
                        // offers and "you send" for outgoing ones.
                        Label(y, 180f, 614f, offer.incoming
                            ? "you get " + offer.give + "  for  " + offer.want
                            : "you send " + offer.give + "  for  " + offer.want,
                            UiStyle.Parchment);
                        // A countered offer gets a second line below the terms, showing the
                        // proposed counterWant beside the original want.
                        if (offer.countered)
                        {
                            Label(RowBottom(0f), 180f, 614f,
                                "<color=orange>Countered by " + offer.counteredByName +
                                    ":</color> they will send " + offer.counterWant +
                                    "  <color=#9A8C74>(was " + offer.want + ")</color>",
                                UiStyle.Parchment);
                        }

                        // While inventory is pending, a world-save notice is drawn. Accept,
                        // counter and decline buttons get a false flag, but Cancel always gets
                        // true.
                        if (offer.inventoryPending)
                        {
                            PendingWorldSaveLabel(RowBottom(0f), 180f, 614f);
                        }

                        if (!isOfficer)
                        {
                            return;
                        }

                        // The actions go on a line under the text rows already drawn for this
                        // offer.
                        var action = RowBottom(0f);
                        // Countered and ours to answer gives Accept counter and Reject counter,
                        // plus Cancel if the offer is outgoing. Countered and theirs to answer
                        // gives a waiting note. Incoming and not countered gives Accept, Counter
                        // and Decline. Outgoing and not countered gives only Cancel.
                        if (offer.countered)
                        {
                            if (offer.mineToAnswer)
                            {
                                Btn(action, 180f, 155f, "Accept counter", () => Cmd("counter_accept", offer.id),
                                    UiStyle.OwnClan, !offer.inventoryPending);
                                Btn(action, 341f, 155f, "Reject counter", () => Cmd("counter_reject", offer.id),
                                    UiStyle.Rival, !offer.inventoryPending);
                                if (!offer.incoming)
                                {
                                    Btn(action, 502f, 100f, "Cancel", () => Cmd("cancel", offer.id),
                                        UiStyle.Rival, true);
                                }
                            }
                            else
                            {
                                Label(action, 180f, 614f,
                                    "Waiting for " + client.DecoratedTag(offer.otherTag) + " to answer your counter.",
                                    UiStyle.Dim);
                            }
                        }
                        else if (offer.incoming)
                        {
                            Btn(action, 180f, 130f, "Accept", () => Cmd("accept", offer.id),
                                UiStyle.OwnClan, !offer.inventoryPending);

                            Btn(action, 316f, 130f, "Counter", () =>
                            {
                                // Puts the composer into counter mode for this offer id and the
                                // other clan's tag, then rebuilds from the top.
                                TradeComposer.BeginCounter(offer.id, offer.otherTag);
                                _scroll = 0;
                                _dirty = true;
                            }, null, !offer.inventoryPending);

                            Btn(action, 452f, 130f, "Decline", () => Cmd("decline", offer.id),
                                UiStyle.Rival, !offer.inventoryPending);
                        }
                        else
                        {
                            Btn(action, 180f, 130f, "Cancel", () => Cmd("cancel", offer.id),
                                UiStyle.Rival, true);
                        }
                    });
                }
            }

            if (state.deliveries.Count > 0)
            {
                Section(rows, "wheel", "Caravans");
                TableHead(rows,
                    new Col("From", CardPad, 110f),
                    new Col("Goods", 140f, 400f),
                    new Col("Status", 556f, 240f));
                for (var i = 0; i < state.deliveries.Count; i++)
                {
                    var delivery = state.deliveries[i];
                    TableLine(rows, i, i == state.deliveries.Count - 1, y =>
                    {
                        // The tag "REFUND" marks goods coming back rather than coming from a clan.
                        // It is shown as [RETURN] in the dim style.
                        var refund = delivery.fromTag == "REFUND";
                        Label(y, CardPad, 110f, refund ? "[RETURN]" : client.DecoratedTag(delivery.fromTag),
                            refund ? UiStyle.Dim : UiStyle.Allied);
                        // The label is created empty and then filled through SetTypedText, with
                        // the delivery's items passed as a typed argument.
                        LocalizationRuntime.SetTypedText(Label(y, 140f, 400f, "", UiStyle.Parchment), "ui.trade.goods", null,
                            new System.Collections.Generic.Dictionary<string, LocalizedArgument>
                            {
                                ["items"] = LocalizedArgument.Items(delivery.items)
                            });
                        Label(y, 556f, 240f, CaravanStatus(delivery), UiStyle.Dim);
                    });
                }
            }
        }

        /// <summary>
        /// Refunds are handled first. Among the other states, WaitingForSpace and Delivered get
        /// their own text, and every other state falls through to the in-transit text with the time
        /// left.
        /// </summary>
        private static string CaravanStatus(UiDelivery delivery)
        {
            if (delivery.fromTag == "REFUND")
            {
                // A refund note is looked up as a term under the "ui.trade.reason." prefix.
                // Without a note, the generic returned-event text is used. The state then picks
                // the "returned" or "returning" wording.
                var reason = string.IsNullOrEmpty(delivery.note) ? LocalizationRuntime.ByKey("ui.trade.event.returned")
                    : LocalizationRuntime.Term(delivery.note, "ui.trade.reason.");
                return LocalizationRuntime.FormatText(delivery.state == (int)ShipmentState.Returned ? "ui.trade.status.returned" : "ui.trade.status.returning",
                    null, new System.Collections.Generic.Dictionary<string, string> { ["reason"] = reason });
            }
            switch ((ShipmentState)delivery.state)
            {
                case ShipmentState.WaitingForSpace:
                    return LocalizationRuntime.ByKey("ui.clanui.waiting_for_space");
                case ShipmentState.Delivered:
                    // A delivery that names its destination post uses the delivered-to text;
                    // otherwise it uses the plain delivered text.
                    return string.IsNullOrEmpty(delivery.toPost)
                        ? LocalizationRuntime.ByKey("ui.trade.status.delivered")
                        : LocalizationRuntime.FormatText("ui.clanui.delivered_to", null,
                            new System.Collections.Generic.Dictionary<string, string>
                            {
                                ["topost"] = delivery.toPost
                            });
            }
            // Time left is secondsLeft minus WarMap.SinceState, clamped at zero. For example, 120
            // and 45 give 75 seconds, and 120 and 150 give 0 rather than a negative duration.
            return LocalizationRuntime.FormatTyped("ui.trade.status.transit", null,
                new System.Collections.Generic.Dictionary<string, LocalizedArgument>
                {
                    ["duration"] = LocalizedArgument.Duration(Mathf.Max(0f, delivery.secondsLeft - WarMap.SinceState))
                });
        }

        /// <summary>
        /// Uses the same no-clan guard as the Trade page, then an entry counter, then either an
        /// empty card or a four-column table with one row per log entry in list order.
        /// </summary>
        private static void BuildTradeLog(List<Action<float>> rows, SyncClan clan, ClanStateView state)
        {
            if (clan == null)
            {
                PageHead(rows, "trade_log", "Trade Log");
                EmptyCard(rows, "trade_log", "Join a clan to trade.");
                return;
            }

            PageHead(rows, "trade_log", "Trade Log",
                counters: new[] { new Counter(state.tradeLog.Count, "ui.counter.entries") });

            if (state.tradeLog.Count == 0)
            {
                EmptyCard(rows, "trade_log", "Nothing yet.");
                return;
            }

            TableHead(rows,
                new Col("Time", CardPad, 120f),
                new Col("Event", 146f, 130f),
                new Col("Clan", 286f, 80f),
                new Col("Details", 376f, 420f));
            for (var i = 0; i < state.tradeLog.Count; i++)
            {
                var entry = state.tradeLog[i];
                TableLine(rows, i, i == state.tradeLog.Count - 1, y =>
                {
                    Label(y, CardPad, 120f, When(entry.at), UiStyle.Dim, true);
                    // The event text is localized by kind under the "ui.trade.event." prefix, but
                    // its colour is picked from the raw kind string.
                    Label(y, 146f, 130f, LocalizationRuntime.Term(entry.kind, "ui.trade.event."), TradeKindColour(entry.kind), true);
                    // An entry with no other clan leaves the cell blank instead of decorating an
                    // empty tag.
                    Label(y, 286f, 80f,
                        string.IsNullOrEmpty(entry.otherTag) ? "" : ClanClient.Instance.DecoratedTag(entry.otherTag),
                        UiStyle.Allied);
                    Label(y, 376f, 420f, entry.text, UiStyle.Parchment);
                });
            }
        }

        /// <summary>
        /// Matches exact, case-sensitive kind strings. Agreements, openings and deliveries get
        /// Online, endings and losses get Rival, and any other kind, including an unknown one, gets
        /// Gold.
        /// </summary>
        private static Color TradeKindColour(string kind)
        {
            switch (kind)
            {
                case "Trade agreed":
                case "Route opened":
                case "Delivered":
                    return UiStyle.Online;
                case "Route closed":
                case "Cancelled":
                case "Withdrawn":
                case "Post lost":
                case "Declined":
                    return UiStyle.Rival;
            }
            return UiStyle.Gold;
        }

        private static string When(long unix)
        {
            return LocalizationRuntime.Timestamp(unix);
        }

        /// <summary>The trade creator, built from the same cards as the rest of
        /// the page.</summary>
        private static void BuildComposer(List<Action<float>> rows, ClanStateView state, bool isOfficer)
        {
            // The tradable allies and own post are read once per build for the pickers. The send
            // row re-reads MyPost and AllyPost each time it draws.
            var allyTags = TradeComposer.TradableAllies();
            var myPost = TradeComposer.MyPost();

            // The page title shows whether this is a counter. Cancel resets the composer and asks
            // for a rebuild.
            PageHead(rows, "exchange", TradeComposer.IsCounter ? "Counter" : "New offer",
                action: "Cancel", onAction: () =>
                {
                    TradeComposer.Reset();
                    _dirty = true;
                });

            Section(rows, "crate", "Trade posts");
            rows.Add(y =>
            {
                Txt(y + 8f, 0f, 110f, GuidePad, "Trade with", Caption, 13f, TextAlignmentOptions.TopLeft, false, false, true);
                // The ally button toggles the ally list. Its flag is false in counter mode, where
                // the ally comes from BeginCounter, and false when there are no tradable allies.
                Btn(y, 120f, 280f, AllyLabel(TradeComposer.AllyTag), () =>
                {
                    TradeComposer.AllyListOpen = !TradeComposer.AllyListOpen;
                    _dirty = true;
                }, UiStyle.Allied, !TradeComposer.IsCounter && allyTags.Count > 0, true);
            });

            // While expanded, each tradable ally gets its own full-width row whose button calls
            // ChooseAlly.
            if (TradeComposer.AllyListOpen)
            {
                foreach (var tag in allyTags)
                {
                    var pick = tag;
                    rows.Add(y =>
                    {
                        Btn(y, 120f, 280f, AllyLabel(pick), () =>
                        {
                            TradeComposer.ChooseAlly(pick);
                            _dirty = true;
                        }, UiStyle.Allied, true, true);
                    });
                }
            }

            rows.Add(y =>
            {
                Txt(y + 8f, 0f, 110f, GuidePad, "From", Caption, 13f, TextAlignmentOptions.TopLeft, false, false, true);
                // The source picker is only flagged usable with more than one own post. Choosing a
                // post closes the list.
                Btn(y, 120f, 300f, PostLabel(myPost), () =>
                {
                    TradeComposer.PostListOpen = !TradeComposer.PostListOpen;
                    _dirty = true;
                }, null, state.tradePosts.Count > 1, true);
            });
            if (TradeComposer.PostListOpen)
            {
                for (var i = 0; i < state.tradePosts.Count; i++)
                {
                    var post = state.tradePosts[i];
                    rows.Add(y =>
                    {
                        Btn(y, 120f, 300f, PostLabel(post), () =>
                        {
                            TradeComposer.ChooseSource(post);
                            TradeComposer.PostListOpen = false;
                            _dirty = true;
                        }, null, true, true);
                    });
                }
            }

            // The target chest is only chosen for new offers; a counter carries no To row.
            if (!TradeComposer.IsCounter)
            {
                var allyPosts = TradeComposer.AllyPosts();
                rows.Add(y =>
                {
                    Txt(y + 8f, 0f, 110f, GuidePad, "To", Caption, 13f, TextAlignmentOptions.TopLeft, false, false, true);
                    // The label falls back in order: no ally chosen, then ally chosen but no chest
                    // picked, then the chosen post's label.
                    Btn(y, 120f, 300f,
                        string.IsNullOrEmpty(TradeComposer.AllyTag) ? LocalizationRuntime.ByKey("ui.clanui.no_ally_selected")
                            : TradeComposer.AllyPost() == null ? LocalizationRuntime.ByKey("ui.clanui.choose_their_chest")
                            : PostLabel(TradeComposer.AllyPost()), () =>
                            {
                                TradeComposer.AllyPostListOpen = !TradeComposer.AllyPostListOpen;
                                _dirty = true;
                            }, UiStyle.Allied, allyPosts.Count > 0, true);
                    // The note appears only once an ally is chosen and that ally has no posts.
                    if (allyPosts.Count == 0 && !string.IsNullOrEmpty(TradeComposer.AllyTag))
                    {
                        Label(y, 434f, GuideW, "they have no trade posts", UiStyle.Dim);
                    }
                });
                if (TradeComposer.AllyPostListOpen)
                {
                    for (var i = 0; i < allyPosts.Count; i++)
                    {
                        var post = allyPosts[i];
                        rows.Add(y =>
                        {
                            Btn(y, 120f, 300f, PostLabel(post), () =>
                            {
                                TradeComposer.ChooseAllyPost(post);
                                TradeComposer.AllyPostListOpen = false;
                                _dirty = true;
                            }, UiStyle.Allied, true, true);
                        });
                    }
                }
            }

            Section(rows, "exchange", TradeComposer.IsCounter ? "Your counter" : "You send");
            // Own slots need an own post. The want slots exist only for new offers and need the
            // ally's chest chosen.
            SlotRow(rows, send: true, enabled: myPost != null);

            if (!TradeComposer.IsCounter)
            {
                Section(rows, "exchange", "You want");
                SlotRow(rows, send: false, enabled: TradeComposer.AllyPost() != null);
            }

            Divider(rows, 24f);
            rows.Add(y =>
            {
                // These values are worked out each time the row draws, not at build time.
                var hasAlly = !string.IsNullOrEmpty(TradeComposer.AllyTag);
                var busy = CounterInventoryPending();
                var locked = !TradeComposer.IsCounter && TradeComposer.MyPost() is { locked: true };
                // && binds tighter than ||, so this needs something to send, an ally, and either
                // counter mode or both a wanted item and an ally chest.
                var can = TradeComposer.AnySend && (TradeComposer.IsCounter || TradeComposer.AnyWant && TradeComposer.AllyPost() != null) && hasAlly;
                // Sending also requires officer rank, no pending inventory and an unlocked own
                // post. The label switches to "Sending..." while a send is in flight.
                Btn(y, 0f, 180f,
                    TradeComposer.Sending ? "Sending..." : TradeComposer.IsCounter ? "Send counter" : "Send offer",
                    SendComposed, UiStyle.OwnClan, can && isOfficer && !busy && !locked);

                // Notices are ranked: pending save first, then a locked post. When sending is
                // possible no hint is shown, even to a non-officer whose button is off.
                if (busy)
                {
                    PendingWorldSaveLabel(y, 190f, 520f);
                    return;
                }

                if (locked)
                {
                    Label(y, 190f, 520f, "Your trade post is locked.", UiStyle.Dim);
                    return;
                }

                if (can)
                {
                    return;
                }

                string hint;
                // The first missing piece wins. For example, with an ally and their chest chosen
                // but nothing picked to send, the hint is "Pick what you will send."
                if (allyTags.Count == 0)
                    hint = "No routes yet.";
                else if (!hasAlly)
                    hint = "Choose an ally above before sending.";
                else if (!TradeComposer.IsCounter && TradeComposer.AllyPost() == null)
                    hint = "Choose which of their chests to trade with.";
                else if (!TradeComposer.AnySend)
                    hint = "Pick what you will send.";
                else
                    hint = "Pick what you want in return.";
                Label(y, 190f, 520f, hint, UiStyle.Dim);
            });
        }

        private static void SlotRow(List<Action<float>> rows, bool send, bool enabled)
        {
            // The side's five slots in one row; a slot is clicked to pick what goes in it.
            var row = new TradeSlotRow { slots = TradeComposer.SlotsFor(send), enabled = enabled, send = send };
            rows.Add(row.Draw);
        }

        private static string AllyLabel(string tag)
        {
            if (string.IsNullOrEmpty(tag))
            {
                return LocalizationRuntime.ByKey("ui.clanui.choose_an_ally");
            }

            // Looks the clan up by tag among all known clans. The name is appended after two
            // spaces only when the clan is found and has a name.
            var clan = ClanClient.Instance.AllClans().FirstOrDefault(c => c.tag == tag);
            return clan == null || string.IsNullOrEmpty(clan.name)
                ? ClanClient.Instance.DecoratedTag(tag) : ClanClient.Instance.DecoratedTag(tag) + "  " + clan.name;
        }

        /// <summary>
        /// A null post gives the no-post text. An unnamed post gets the localized template with the
        /// coordinates filled in. A named post shows its name and then "(x, z)".
        /// </summary>
        private static string PostLabel(UiTradePost post)
        {
            if (post == null)
            {
                return LocalizationRuntime.ByKey("ui.clanui.no_trade_post");
            }

            var at = "(" + post.x + ", " + post.z + ")";
            return string.IsNullOrEmpty(post.name)
                ? LocalizationRuntime.FormatText("ui.clanui.unnamed_post", "Unnamed post  {where}",
                    new System.Collections.Generic.Dictionary<string, string> { ["where"] = at })
                : post.name + "  " + at;
        }

        /// <summary>Whether a chest is waiting to be chosen for a slot, so the
        /// catalogue should float over everything else. Trade popups only float
        /// while the Trade page is the one on show.</summary>
        private static bool PopupOpen =>
            !OwnPanel && _tab == Tab.Trade && TradeComposer.Open && TradeComposer.PickingSlot >= 0;

        /// <summary>
        /// What the open chest holds, written out, so the catalogue is dropped
        /// and drawn again the moment a stack shifts under it.
        /// </summary>
        private static string PopupChestSignature()
        {
            // Reads the post whose chest is being picked from: our own for a send slot, the ally's
            // otherwise. No post gives null.
            var post = TradeComposer.PickingSend ? TradeComposer.MyPost() : TradeComposer.AllyPost();
            if (post == null)
            {
                return null;
            }

            var sb = new System.Text.StringBuilder();
            // The string holds the size, then each cell's position, prefab and amount in cell
            // order. For example, a 2 by 3 chest holding 5 Wood at cell 0,1 gives
            // "2x3|0,1:Wood*5", so any change to size, order, item or count changes it.
            sb.Append(post.width).Append('x').Append(post.height);
            foreach (var cell in post.cells)
            {
                sb.Append('|').Append(cell.x).Append(',').Append(cell.y).Append(':')
                    .Append(cell.prefab).Append('*').Append(cell.amount);
            }

            return sb.ToString();
        }
    }
}
