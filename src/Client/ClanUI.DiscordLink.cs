/*
 * Draws the Discord section, and only when the server reports Discord as enabled. A linked
 * character gets a status line and an Unlink button. Otherwise two rows are shown: the first sends
 * `discord_link` with a username, the second confirms the received code with `discord_code`. The
 * typed values live in the static fields `_discordUser` and `_discordCode`, so they survive page
 * rebuilds.
 */
using System;
using System.Collections.Generic;
using ClanWars.I18n;
using ClanWars.Model;
using UnityEngine;

namespace ClanWars.Client;

public static partial class ClanUI
{
    private static void BuildDiscordSection(List<Action<float>> rows, ClanStateView state)
    {
        if (state == null || !state.discordEnabled) return;
        Spacer(rows, 6f);
        Section(rows, "seal", "Discord", null, null, null, null, true, 150f, true);
        if (!string.IsNullOrEmpty(state.discordLinkedName))
        {
            // The name is copied into a local because the row callback runs later, when the page
            // is drawn.
            string linked = state.discordLinkedName;
            rows.Add(y =>
            {
                _drawingRow.Placed = true;
                Label(y, 0f, 638f,
                      LocalizationRuntime.FormatText("ui.clanui_discord.this_character_is_linked_to_on_discord",
                                                     "This character is linked to {name} on Discord.",
                                                     new Dictionary<string, string> { ["name"] = linked }),
                      UiStyle.OwnClan, true);
                Btn(y, 658f, 150f, "Unlink", () => Cmd("discord_unlink"), UiStyle.Rival);
            });
            return;
        }
        rows.Add(y =>
        {
            _drawingRow.Placed = true;
            Field(y, 0f, 310f, _discordUser, v => _discordUser = v, 40, "Discord username", true);
            Btn(y, 322f, 200f, "Send me a code", () =>
            {
                // Both null and whitespace-only input count as empty. The username is trimmed
                // before it is sent.
                string user = (_discordUser ?? "").Trim();
                if (user.Length == 0)
                {
                    ClanClient.Print("<color=orange>Type your Discord username first: the one under "
                        + "your name in your Discord profile, not your nickname.</color>");
                    return;
                }
                Cmd("discord_link", user);
            }, UiStyle.OwnClan);
        });
        rows.Add(y =>
        {
            _drawingRow.Placed = true;
            Field(y, 0f, 310f, _discordCode, v => _discordCode = v, 7, "Code from the Discord message", true);
            Btn(y, 322f, 200f, "Confirm code", () =>
            {
                string code = (_discordCode ?? "").Trim();
                if (code.Length == 0)
                {
                    ClanClient.Print("<color=orange>Type the code from the Discord message first.</color>");
                    return;
                }
                Cmd("discord_code", code);
                // The code is cleared after sending and `_dirty` is set so the field redraws
                // empty. The username is left in place so another code can be requested.
                _discordCode = "";
                _dirty = true;
            }, UiStyle.OwnClan);
        });
    }
}
