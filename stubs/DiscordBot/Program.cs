// The console of the Discord bot stand-in (Bot.cs): the bot's owner issues keys, and a Discord user's part of linking
// (joining the Discord server, reading the private message with the code, refusing a character) is done here.
using System;
using System.Globalization;
using System.Linq;

namespace DiscordBot
{
    public static class Program
    {
        const string Usage = @"Lines:
  key DATA_FOLDER [NAME]    issue a key for a game server, written to DATA_FOLDER/BepInEx/ClanWars/clanwarsdiscord.key
  revoke KEYID              take a key back
  member USERNAME [NAME]    a Discord user joins the Discord server (NAME: the name shown)
  dms USERNAME              the private messages the user got (the link code)
  block USERNAME            the user refuses characters that ask to link; unblock USERNAME allows them again
  links                     the links of characters to Discord users
  feed                      the events fed so far
  quit";

        // dotnet run --project stubs/DiscordBot -- [--port PORT] [--state FOLDER]
        public static int Main(string[] args)
        {
            int port = 5080;
            string folder = "bot-data";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else if (args[i] == "--state") folder = args[i + 1];
            }
            using var bot = new Bot(folder, port);
            bot.Logged += line => Console.WriteLine("  " + line);
            Console.WriteLine("Discord bot stand-in listening at " + bot.Url + " (Discord server \"" + bot.DiscordServerName + "\"); state in " + folder + ".");
            Console.WriteLine("Point the game server at it: DiscordEnabled = true, DiscordBotUrl = " + bot.Url);
            Console.WriteLine(Usage);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                try
                {
                    switch (w[0].ToLowerInvariant())
                    {
                        case "key": bot.IssueKey(w[1], w.Length > 2 ? string.Join(" ", w.Skip(2)) : "Valheim server"); break;
                        case "revoke": Console.WriteLine(bot.Revoke(w[1]) ? "  revoked" : "  no such key"); break;
                        case "member": bot.AddMember(w[1], w.Length > 2 ? string.Join(" ", w.Skip(2)) : null); break;
                        case "dms": foreach (var m in bot.Messages(w[1])) Console.WriteLine("  | " + m); break;
                        case "block": case "unblock": if (!bot.Block(w[1], w[0] == "block")) Console.WriteLine("  no member " + w[1]); break;
                        case "links": foreach (var l in bot.Links()) Console.WriteLine("  character " + l.Key + " -> " + l.Value); break;
                        case "feed": foreach (var e in bot.Events()) Console.WriteLine("  #" + e.Seq + " " + e.Kind + ": " + e.Text); break;
                        case "quit": return 0;
                        default: Console.WriteLine(Usage); break;
                    }
                }
                catch (Exception e) { Console.WriteLine("! " + e.Message); }
            }
            return 0;
        }
    }
}
