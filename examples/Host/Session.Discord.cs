// The host's part for the Discord feed: the server's settings pointed at a bot (the stand-in in stubs/DiscordBot), and
// time that passes in real time, so that the bot's answers, which come over HTTP on other threads, arrive.
using System;
using System.Diagnostics;
using System.Threading;
using ClanWars;
using ClanWars.Server;
using HarmonyLib;
using UnityEngine;

namespace Host
{
    public sealed partial class Session
    {
        // The admin's part: DiscordEnabled on and DiscordBotUrl set, as in the .cfg file. The key file is read once per
        // server process; a host running many worlds in one process has it read afresh, as a restarted server does.
        public void UseDiscordBot(string url)
        {
            AccessTools.Field(typeof(DiscordFeed), "_keyRead").SetValue(null, false);
            ModConfig.DiscordBotUrl.Value = url;
            ModConfig.DiscordEnabled.Value = true;
        }

        // Frames run while the wall clock passes (ten or so a hundredth of a second apart) until done, or for the seconds
        // given when done is null; false when done was not reached in time.
        public bool RealTime(double seconds, Func<bool> done = null)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                if (done != null && done()) return true;
                Thread.Sleep(10);
                Frames(1);
            }
            return done == null || done();
        }
    }
}
