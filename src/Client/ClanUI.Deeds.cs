/*
 * Builds the Deeds page of the clan panel. It starts with a header showing the clan's age and gold
 * and, only at the warlord, one action button. Below that are three foldable sections: the clan
 * path, the player's own path and this season's war deeds. Each section adds one drawing callback
 * per open deed to `rows`, and each callback is later called with its y position. Folding state
 * lives in `FoldedSections`, keyed by section title, and any click that changes it sets `_dirty`
 * so the page is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClanWars.Deeds;
using ClanWars.I18n;
using ClanWars.Model;
using TMPro;
using UnityEngine;

namespace ClanWars.Client;

public static partial class ClanUI
{
    private static void BuildDeedsPage(List<Action<float>> rows, SyncClan clan, ClanStateView state,
        bool atWarlord)
    {
        // The age is clamped to 0..7 before it indexes `DeedCatalogue.Biomes`, so an age of 9
        // shows the entry at index 7 and a negative age shows index 0.
        List<Counter> counters = new()
        {
            new Counter(LocalizationRuntime.Term(DeedCatalogue.Biomes[Mathf.Clamp(
                state.age, 0, 7)].ToString(), "relic.biome."), "age"),
            new Counter(LocalizationRuntime.Number(state.gold), "clan gold")
        };
        // At the warlord, "Collect Coins" wins only when no deed is Ready and coins are waiting.
        // Otherwise "Turn in" is offered even if nothing is ready. Away from the warlord the
        // header has no button.
        bool ready = state.deeds.Any(d => d.State == DeedState.Ready);
        if (atWarlord && !ready && state.coinsWaiting > 0)
            PageHead(rows, "deeds", "Deeds", counters.ToArray(), "Collect Coins", DeedExchange.CollectCoins,
                UiStyle.OwnClan);
        else if (atWarlord)
            PageHead(rows, "deeds", "Deeds", counters.ToArray(), "Turn in",
                () => ClanClient.Instance.Command("deed_turnin"), UiStyle.OwnClan);
        else PageHead(rows, "deeds", "Deeds", counters.ToArray());

        // Deeds marked `mine` are excluded here because they all go to "My path", whatever list
        // they belong to, so no deed appears twice.
        DeedSection(rows, "Clan path",
            state.deeds.Where(d => !d.mine && d.List == DeedList.ClanPath).ToList(),
            "Nothing is dealt yet.", atWarlord, state);
        DeedSection(rows, "My path", state.deeds.Where(d => d.mine).ToList(),
            "Your path is dealt with the clan's age.", atWarlord, state);
        // Feud deeds sort first with key 0 and the other PvP deeds follow with key 1. `OrderBy` is
        // stable, so each group keeps its incoming order.
        DeedSection(rows, "This season",
            state.deeds.Where(d => !d.mine && d.IsPvp)
                .OrderBy(d => d.List != DeedList.Feud ? 1 : 0).ToList(),
            clan.warbound ? "No war deeds this season yet."
                          : "War deeds are dealt to Warbound clans each season.",
            atWarlord, state);
    }

    // A section's open deeds. A section whose deeds are all turned in says so, where a section with
    // none of this kind says something else.
    private static void DeedSection(List<Action<float>> rows, string title, List<UiDeed> deeds,
                                    string empty, bool atWarlord, ClanStateView state)
    {
        // Counts are taken before Done deeds are filtered out. For example, 3 deeds with 1 done
        // give "1 / 3". A folded section shows its count even with none done ("0 / 3"), and an
        // empty section gets no caption.
        bool folded = FoldedSections.Contains(title);
        int turnedIn = deeds.Count(d => d.State == DeedState.Done);
        string caption = deeds.Count > 0 && (turnedIn > 0 || folded)
            ? turnedIn + " / " + deeds.Count : null;
        deeds = deeds.Where(d => d.State != DeedState.Done).ToList();
        Section(rows, null, title, caption,
                folded ? "Show" : "Hide",
                () => { if (!FoldedSections.Remove(title)) FoldedSections.Add(title);
                        _dirty = true; },
                null, true, 90f, true);
        // A folded section draws only its heading.
        if (folded) return;
        // This replaces the caller's message only when deeds existed and all were turned in. A
        // section that started empty keeps the text passed in.
        if (deeds.Count == 0 && turnedIn > 0) empty = "Every step is turned in.";
        if (deeds.Count == 0)
        {
            // The placeholder row still marks itself placed and sets a height (`AlertH`), like a
            // deed row, so the layout reserves space for it.
            rows.Add(y =>
            {
                _drawingRow.Placed = true;
                _drawingRow.Height = AlertH;
                Txt(y + 4f, CardPad + 34f, 744f, 22f, empty, UiStyle.Dim, 14f);
            });
            return;
        }
        foreach (UiDeed deed in deeds)
            rows.Add(y => DeedRow(y, deed, atWarlord, state));
    }

    // Which icon a deed is filed under.
    private static string FamilyIcon(DeedFamily family) => family switch
    {
        DeedFamily.Explore => "deed_explore", DeedFamily.Build => "deed_build",
        DeedFamily.Hoard => "deed_hoard", DeedFamily.Trophies => "deed_trophies",
        DeedFamily.Beasts => "deed_beasts", DeedFamily.Gear => "deed_gear",
        DeedFamily.Bosses => "deed_bosses", _ => "deed_war"
    };

    // What a card pays in: coins for your own, gold for the clan's, hacksilver for a duel,
    // renown for anything else in the war card.
    private static string RewardIcon(UiDeed d) =>
        d.List == DeedList.Personal ? "coins" : !d.IsPvp ? "gold"
            : d.Kind == DeedKind.Duellist ? "hacksilver" : "renown";

    /// <summary>
    /// Draws one deed card. The columns are: family icon, title and target, the ask line, progress
    /// or time left, reward with icon, a Follow button and, for trophy deeds only, a Hand in
    /// button.
    /// </summary>
    private static void DeedRow(float y, UiDeed deed, bool atWarlord, ClanStateView state)
    {
        _drawingRow.Placed = true;
        _drawingRow.Height = DeedRowH;
        Inlaid(0f, PageW, CardPart.Single);
        // "done" here means anything but Active, so Ready cards are dimmed as well as turned-in
        // ones.
        bool done = deed.State != DeedState.Active;
        DeedFamily family = DeedFamilies.Of(deed.Kind);
        Icon(y + GuidePad, 10f, 28f, FamilyIcon(family), done ? Faint : Bright);
        TMP_Text title = Txt(y + 8f, 48f, 300f, 22f, DeedNames.Title(deed.Kind),
                             done ? UiStyle.Dim : Bright, 16f, TextAlignmentOptions.TopLeft, true);
        // The target text starts 8 px after the measured title width. Its width is at least
        // `StoreSlotSize`, so a long title pushes the target right without squeezing it below that
        // size.
        float afterTitle = 48f + WidthOf(title) + 8f;
        string target = DeedNames.Target(deed);
        if (target.Length > 0)
            Txt(y + 9f, afterTitle, Mathf.Max(StoreSlotSize, 448f - afterTitle), 22f, target,
                done ? UiStyle.Dim : UiStyle.Parchment, 15f, TextAlignmentOptions.TopLeft, false, true);
        Txt(y + 36f, 48f, 408f, 20f, DeedNames.Asks(deed.Kind, deed.target), Caption, 13f);
        string progress;
        Color tint;
        if (deed.State == DeedState.Ready) { progress = LocalizationRuntime.Render("Ready"); tint = UiStyle.OwnClan; }
        else if (deed.State == DeedState.Done) { progress = LocalizationRuntime.Render("Done"); tint = UiStyle.OwnClan; }
        else
        {
            progress = DeedNames.Progress(deed);
            // Feud deeds with an expiry show the time left instead of progress. Once the expiry
            // has passed, `Math.Max` holds it at zero rather than going negative.
            if (deed.List == DeedList.Feud && deed.expiresAt > 0)
                progress = LocalizationRuntime.Duration(Math.Max(0, deed.expiresAt - ClanDatabase.Now()));
            tint = Bright;
        }
        Txt(y + 8f, 458f, 110f, 22f, progress, tint, 15f, TextAlignmentOptions.TopRight, false, true);
        // The reward icon sits left of the right-aligned number. A reward of 1500 is 4 characters,
        // giving a width of 8*4+4 = 36, so the icon lands at x = 514.
        Icon(y + 37f, 550f - WidthOfNumber(deed.reward), 16f, RewardIcon(deed),
             done ? Faint : Bright);
        Txt(y + 36f, 458f, 110f, 20f, LocalizationRuntime.Number(deed.reward),
            done ? UiStyle.Dim : UiStyle.Parchment, 13f, TextAlignmentOptions.TopRight, false, true);

        bool following = DeedFollow.Follows(deed.id);
        // Following can still be toggled on Ready cards. It is disabled only once a deed is Done.
        Btn(y + 20f, 582f, 104f, following ? "Following" : "Follow",
            () => { DeedFollow.Toggle(deed.id); _dirty = true; },
            following ? UiStyle.Gold : null, deed.State != DeedState.Done);

        if (deed.Kind == DeedKind.Trophies)
        {
            Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            // Hand in is enabled only when every condition holds: the page is shown at the
            // warlord, the deed is Active, `WarlordWindow.Near()` is true, and the local inventory
            // carries at least one of the deed's target.
            bool ok = atWarlord && deed.State == DeedState.Active && WarlordWindow.Near()
                      && DeedExchange.Carried(inv, deed.target) > 0;
            Btn(y + 20f, 696f, 104f, "Hand in", () => DeedExchange.HandIn(deed.target),
                UiStyle.OwnClan, ok);
        }
    }

    /// <summary>
    /// Estimates text width at 8 px per character plus 4 px of margin, using invariant digits so
    /// the estimate does not change with locale.
    /// </summary>
    private static float WidthOfNumber(long n)
        => 8f * Mathf.Max(1, n.ToString(System.Globalization.CultureInfo.InvariantCulture).Length) + 4f;
}
