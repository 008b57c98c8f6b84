/*
 * Registers the Clan Wars admin console commands each time the terminal initialises, and hands
 * each one to a handler that only checks its input locally before forwarding a named command to
 * the server through ClanClient.Instance.Command. Every handler follows the same order: print
 * usage when an argument is missing, refuse until RPC is ready and a local player exists, then
 * send the request and say the answer comes in chat. The handlers do not wait for or read the
 * server's reply.
 */
using System.Linq;
using HarmonyLib;
using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Model;

namespace ClanWars.Patches
{
    /// <summary>
    /// Admin console commands validated by the SERVER (the client passes no trust
    /// through): cw_relic &lt;key&gt; re-spawns a single relic, cw_hacksilver grants Hacksilver,
    /// cw_pardon forgets what a character left with, and cw_discord checks the bot.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    public static class Terminal_InitTerminal_ClanWars
    {
        /// <summary>
        /// The constructed commands are discarded, so each one takes effect just by being built
        /// here.
        /// </summary>
        static void Postfix()
        {
            // optionsFetcher offers the keys from RelicDef.All as completions for the argument.
            _ = new Terminal.ConsoleCommand("cw_relic",
                LocalizationRuntime.Render("[relic] - Clan Wars, server admins only: put a relic at your feet, unprotected, and destroy the old one"),
                SpawnRelic,
                optionsFetcher: () => RelicDef.All.Select(d => d.Key).ToList());

            // Without a tag the Hacksilver goes to the player's own clan; with one, to the named
            // clan. A negative amount takes it away.
            _ = new Terminal.ConsoleCommand("cw_hacksilver",
                LocalizationRuntime.Render("[amount] [clan tag] - Clan Wars, server admins only: give a clan Hacksilver, your own unless a tag is named; a negative amount takes it away"),
                GrantHacksilver);

            // Pardon a character; the server decides what counts.
            _ = new Terminal.ConsoleCommand("cw_pardon",
                LocalizationRuntime.Render("[character name or number] - Clan Wars, server admins only: forget what a character left with, so its next join is taken as it comes"),
                Pardon);

            // Whether the server can reach its bot.
            _ = new Terminal.ConsoleCommand("cw_discord",
                LocalizationRuntime.Render("- Clan Wars, server admins only: check the server's connection to Clan Wars Herald, the Discord bot"),
                DiscordTest);
        }

        private static void SpawnRelic(Terminal.ConsoleEventArgs args)
        {
            // The key list is built on every call but used only in the usage text.
            string keys = string.Join(", ", RelicDef.All.Select(d => d.Key).ToArray());
            // Args[0] is the command word itself, so a Length of 1, as in a bare "cw_relic", means
            // no relic was named.
            if (args.Length < 2) { args.Context?.AddString(LocalizationRuntime.Render("Usage: cw_relic [relic]. Relics: " + keys)); return; }
            if (!Net.Rpc.Ready || Player.m_localPlayer == null) { args.Context?.AddString(LocalizationRuntime.Render("Join a world running Clan Wars first.")); return; }
            // Only the first word is sent; any extra words are ignored, and an unknown key is left
            // for the server to reject.
            ClanClient.Instance.Command("relic_spawn", args.Args[1]);
            args.Context?.AddString(LocalizationRuntime.Render("Asked the server for " + args.Args[1] + "; its answer comes in chat."));
        }

        private static void GrantHacksilver(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 2) { args.Context?.AddString(LocalizationRuntime.Render("Usage: cw_hacksilver [amount] [clan tag]. Without a tag it goes to your own clan.")); return; }
            if (!Net.Rpc.Ready || Player.m_localPlayer == null) { args.Context?.AddString(LocalizationRuntime.Render("Join a world running Clan Wars first.")); return; }
            // The amount goes out as typed, unparsed, so "-50" or a non-number reaches the server
            // unchanged; the tag is sent only when one was given.
            if (args.Length > 2) ClanClient.Instance.Command("hacksilver_grant", args.Args[1], args.Args[2]);
            else ClanClient.Instance.Command("hacksilver_grant", args.Args[1]);
            args.Context?.AddString(LocalizationRuntime.Render("Asked the server; its answer comes in chat."));
        }

        private static void Pardon(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 2) { args.Context?.AddString(LocalizationRuntime.Render("Usage: cw_pardon [character name or number]. When two characters share a name, the server lists their numbers.")); return; }
            if (!Net.Rpc.Ready || Player.m_localPlayer == null) { args.Context?.AddString(LocalizationRuntime.Render("Join a world running Clan Wars first.")); return; }
            // Skip(1) drops the command word and sends every remaining word, so a name with spaces
            // arrives as several separate arguments.
            ClanClient.Instance.Command("pardon", args.Args.Skip(1).ToArray());
            args.Context?.AddString(LocalizationRuntime.Render("Asked the server; its answer comes in chat."));
        }

        private static void DiscordTest(Terminal.ConsoleEventArgs args)
        {
            // Takes no arguments, so there is no usage check; any extra words are ignored.
            if (!Net.Rpc.Ready || Player.m_localPlayer == null) { args.Context?.AddString(LocalizationRuntime.Render("Join a world running Clan Wars first.")); return; }
            ClanClient.Instance.Command("discord_test");
            args.Context?.AddString(LocalizationRuntime.Render("Asked the server; its answer comes in chat."));
        }
    }
}
