/*
 * Tests the Discord link and the event feed by driving a session's commands against a local Bot
 * object. Start gives each test its own world, writes a bot-issued key into that world's folder
 * and points the session at the bot's URL. Answer and Test then wait in real time for the prefixed
 * reply line, because the bot answers asynchronously. The Bot exposes what it received (private
 * messages, links, fed events, its log), so each test checks both the player's reply and the bot's
 * side. Linked runs the whole two-step link and is reused by tests that need a linked character.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DiscordBot;
using Host;
using Xunit;

namespace ClanWars.Tests
{
    // The Discord link and feed, against the bot stand-in (stubs/DiscordBot) on a free loopback port.
    public class DiscordTests
    {
        /// <summary>
        /// Each call returns a new folder under the temp path with a dash-free GUID in its name, so
        /// no two bots share state. Passing the same folder to a second Bot is how the outbox test
        /// brings the same bot back.
        /// </summary>
        static string BotFolder() => Path.Combine(Path.GetTempPath(), "cw-bot-" + Guid.NewGuid().ToString("N"));

        // A world whose server holds a key the bot issued, pointed at the bot.
        static (Session, Bot) Start(string botFolder = null)
        {
            var s = StartTests.Start();
            var bot = new Bot(botFolder ?? BotFolder());
            // The key is written into the session's own folder; the key-file test later reads and
            // rewrites it there under BepInEx/ClanWars.
            bot.IssueKey(s.Folder, "Midgard server");
            // Tests call UseDiscordBot again after changing the key file, and the next check then
            // reflects the change.
            s.UseDiscordBot(bot.Url);
            s.Frames(2);
            return (s, bot);
        }

        // What the player is shown once the bot's answer has come back.
        static string Answer(Session s, string player, string verb, params string[] args)
        {
            var peer = s.Players[player];
            // The count is taken before the command so the wait and the result only look at lines
            // added after it; an older Discord reply already in the list cannot be mistaken for
            // this one.
            int before = peer.Shown.Count;
            s.TakeShown();
            s.Command(player, verb, args);
            // RealTime waits up to 10 seconds of wall-clock time for the condition and returns
            // whether it held. A failure names the verb that got no reply.
            Assert.True(s.RealTime(10, () => peer.Shown.Skip(before).Any(l => l.StartsWith("Discord"))), "no answer to " + verb);
            // Last picks the newest Discord line, so if several arrived, the latest reply is
            // returned.
            return peer.Shown.Skip(before).Last(l => l.StartsWith("Discord"));
        }

        /// <summary>
        /// Runs the cw_discord console check and returns the first line starting "Host: Discord",
        /// failing the test if none appears within 10 seconds.
        /// </summary>
        static string Test(Session s)
        {
            s.TakeShown();
            s.Console("cw_discord");
            string line = null;
            // The lambda must return a bool, so the matching line is stored in line as a side
            // effect. Each pass takes a new batch of shown lines, so a match has to be kept when
            // it is seen.
            Assert.True(s.RealTime(10, () => (line = s.TakeShown().FirstOrDefault(l => l.StartsWith("Host: Discord"))) != null));
            return line;
        }

        /// <summary>
        /// Links the character Ann to the member ann_d with the full flow. discord_link makes the
        /// bot send a private message, and the six digits at its end are typed back with
        /// discord_code.
        /// </summary>
        static void Linked(Session s, Bot bot)
        {
            bot.AddMember("ann_d", "Ann of Discord");
            // Join only when absent, because the status test joins Ann before calling this.
            if (!s.Players.ContainsKey("Ann")) s.Join("Ann");
            // The name is given with a leading "@" here and without it elsewhere; since the code
            // message still arrives, both forms are accepted.
            Answer(s, "Ann", "discord_link", "@ann_d");
            // The pattern takes the six digits at the end of the newest message, e.g. "…Your code:
            // 482913" gives "482913".
            var code = Regex.Match(bot.Messages("ann_d").Last(), @"\d{6}$").Value;
            // Insert(3, " ") turns "482913" into "482 913", so the expected reply also shows that
            // a code typed with a space is accepted.
            Assert.Equal("Discord: linked to Ann of Discord. Your clan's tag and channels follow by themselves.", Answer(s, "Ann", "discord_code", code.Insert(3, " ")));
        }

        [Fact]
        public void CwDiscordChecksTheConnectionAndIsRefusedWithABadSignatureOrUnknownKey()
        {
            var (s, bot) = Start();
            using (s) using (bot)
            {
                Assert.Equal("Host: Discord: connected. This server feeds \"Midgard server\" in the Discord server \"Clan Wars Test Discord\".", Test(s));
                var keyFile = Path.Combine(s.Folder, "BepInEx", "ClanWars", "clanwarsdiscord.key");
                // The key file holds an id and a secret separated by '.'. Keeping the id and
                // replacing the secret leaves a key the bot knows but whose signature fails, which
                // the bot logs as bad_signature.
                var keyId = File.ReadAllText(keyFile).Split('.')[0];
                File.WriteAllText(keyFile, keyId + ".not-the-secret");
                s.UseDiscordBot(bot.Url);
                Assert.Equal("Host: Discord: the bot refused this server's key.", Test(s));
                Assert.Contains(bot.Log, l => l.Contains("bad_signature"));
                // A fresh valid key is issued and then revoked by its id, so this second refusal
                // comes from the revoked key and not from a bad signature.
                bot.IssueKey(s.Folder, "Midgard server");
                bot.Revoke(File.ReadAllText(keyFile).Split('.')[0]);
                s.UseDiscordBot(bot.Url);
                Assert.Equal("Host: Discord: the bot refused this server's key.", Test(s));
                // With no key file the check gives its answer straight away: the line is read with
                // TakeShown, with no real-time wait.
                File.Delete(keyFile);
                s.UseDiscordBot(bot.Url);
                s.Console("cw_discord");
                Assert.Contains("Host: Discord is not switched on for this server.", s.TakeShown());
            }
        }

        [Fact]
        public void DiscordLinkSendsTheMemberACode()
        {
            var (s, bot) = Start();
            using (s) using (bot)
            {
                bot.AddMember("ann_d", "Ann of Discord");
                s.Join("Ann");
                Assert.Equal("Discord: a code was sent to Ann of Discord by private message. Type it in the clan panel within 10m 0s.", Answer(s, "Ann", "discord_link", "ann_d"));
                // Assert.Single also proves the bot sent exactly one private message for one link
                // request.
                Assert.Matches(@"^Clan Wars Herald: Ann on Midgard server asks to link to you\. Your code: \d{6}$", Assert.Single(bot.Messages("ann_d")));
            }
        }

        [Fact]
        public void DiscordCodeLinksTheCharacter()
        {
            var (s, bot) = Start();
            using (s) using (bot)
            {
                Linked(s, bot);
                // Links() maps the player id to the member's display name.
                Assert.Equal("Ann of Discord", bot.Links()[s.Players["Ann"].PlayerId]);
            }
        }

        [Fact]
        public void DiscordStatusTellsTheLinkTheBotReports()
        {
            var (s, bot) = Start();
            using (s) using (bot)
            {
                s.Join("Ann");
                Assert.Equal("Discord: this character is not linked.", Answer(s, "Ann", "discord_status"));
                Linked(s, bot);
                Assert.Equal("Discord: this character is linked to Ann of Discord.", Answer(s, "Ann", "discord_status"));
            }
        }

        [Fact]
        public void DiscordUnlinkRemovesTheLink()
        {
            var (s, bot) = Start();
            using (s) using (bot)
            {
                Linked(s, bot);
                Assert.Equal("Discord: unlinked. Your clan tag and channels in Discord have been removed.", Answer(s, "Ann", "discord_unlink"));
                Assert.Empty(bot.Links());
                Assert.Equal("Discord: this character is not linked.", Answer(s, "Ann", "discord_status"));
                // Unlinking twice gives a different reply the second time ("was not linked"), so
                // that case is told apart from a real unlink.
                Assert.Equal("Discord: this character was not linked.", Answer(s, "Ann", "discord_unlink"));
            }
        }

        [Fact]
        public void LinkingRefusesUnknownMembersBlockedMembersAndWrongCodes()
        {
            var (s, bot) = Start();
            using (s) using (bot)
            {
                s.Join("Ann");
                Assert.Equal("Discord: no member called ann_d in the server's Discord. Check the spelling and that you have joined it.", Answer(s, "Ann", "discord_link", "ann_d"));
                bot.AddMember("ann_d");
                bot.Block("ann_d", true);
                Assert.Equal("Discord: that account has refused this character.", Answer(s, "Ann", "discord_link", "ann_d"));
                // The refused request left no code pending, so a guess is turned away before any
                // check.
                Assert.Equal("Discord: no code is waiting for this character. Start with Send me a code.", Answer(s, "Ann", "discord_code", "123456"));
                bot.Block("ann_d", false);
                Answer(s, "Ann", "discord_link", "ann_d");
                // The guess must differ from the real code: "000000" unless the real code happens
                // to be "000000", in which case "111111".
                var wrong = Regex.Match(bot.Messages("ann_d").Last(), @"\d{6}$").Value == "000000" ? "111111" : "000000";
                Assert.Equal("Discord: wrong code. Tries left: 2.", Answer(s, "Ann", "discord_code", wrong));
                // The middle try (1 left) is not checked; the third wrong try brings the count to
                // 0.
                Answer(s, "Ann", "discord_code", wrong);
                Assert.Equal("Discord: wrong code. Tries left: 0.", Answer(s, "Ann", "discord_code", wrong));
                // After the last failure the pending code is dropped, so even another guess is
                // told to start over.
                Assert.Equal("Discord: no code is waiting for this character. Start with Send me a code.", Answer(s, "Ann", "discord_code", wrong));
                s.TakeShown();
                // A five-digit code is turned down with a plain player line, not a "Discord"
                // reply, so TakeShown is checked directly and Answer is not used.
                s.Command("Ann", "discord_code", "12345");
                Assert.Contains("Ann: Type the 6-digit code from the Discord message.", s.TakeShown());
            }
        }

        [Fact]
        public void ClanEventsArriveAtTheBotInOrder()
        {
            var (s, bot) = Start();
            using (s) using (bot)
            {
                s.Wait(31);
                s.Command("Host", "create", "WOLF", "1", "1", "Wolves");
                s.Console("cw_hacksilver 5000");
                s.Command("Host", "store_buy", "banners", "1");
                BattleTests.DuelWonByAnn(s, BattleTests.Arena(s));
                // duel.ended is the last event expected, so once it arrives all four have been
                // fed.
                Assert.True(s.RealTime(20, () => bot.Events().Any(e => e.Kind == "duel.ended")));
                var fed = bot.Events();
                Assert.Equal(new[] { "clan.founded", "store.purchase", "clan.boss", "duel.ended" }, fed.Select(e => e.Kind));   // Moder fell before the duel
                Assert.Equal("Ann beat Host in a duel at Moshpit 1.", fed[3].Text);
                Assert.Equal("Host bought Clan banners at the clan store for 1500 Hacksilver.", fed[1].Text);
                // Seq grows with the order of the events, so the founding is numbered before the
                // purchase.
                Assert.True(fed[0].Seq < fed[1].Seq);
                // Both events belong to the one clan, so they carry the same clan ids.
                Assert.Equal(fed[0].ClanIds, fed[1].ClanIds);
            }
        }

        [Fact]
        public void WhatCouldNotBeSentWaitsInTheOutboxAndGoesWhenTheBotIsBack()
        {
            // The folder is kept so a second Bot on the same folder and port can take the first
            // one's place.
            var folder = BotFolder();
            var (s, bot) = Start(folder);
            using (s)
            {
                int port = bot.Port;
                // The bot is disposed before the clan is founded, so that event cannot be
                // delivered when it happens.
                bot.Dispose();
                s.Command("Host", "create", "WOLF", "1", "1", "Wolves");
                // Three seconds of real time give the failed send time to be written to the outbox
                // file checked next.
                s.RealTime(3);
                var outbox = Path.Combine(s.Folder, "BepInEx", "ClanWars", "discord", "Midgard.outbox.json");
                Assert.Contains("clan.founded", File.ReadAllText(outbox));
                // Same folder and same port, so the URL the session already uses reaches the new
                // bot.
                using var back = new Bot(folder, port);
                Assert.True(s.RealTime(20, () => back.Events().Any()));
                // Single shows the stored event was delivered once, not repeated.
                var fed = Assert.Single(back.Events());
                Assert.Equal("clan.founded", fed.Kind);
                Assert.Equal("The clan [WOLF] Wolves was founded by Host.", fed.Text);
                // Once delivered, the entry leaves the outbox file, which the test waits up to 10
                // seconds to see.
                Assert.True(s.RealTime(10, () => !File.ReadAllText(outbox).Contains("clan.founded")));
            }
        }
    }
}
