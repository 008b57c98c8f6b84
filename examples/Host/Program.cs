// The host example's console: one line a player action from standard input, and what each player is shown after it.
using System;
using System.Linq;

namespace Host
{
    public static class Program
    {
        const string Usage = @"Lines (one player action each):
  join NAME                 a player joins the world
  leave NAME                a player leaves
  NAME VERB [ARGS...]       a player's clan command (e.g. 'Host create WOLF Wolves', 'Ann info')
  console LINE              the host's player types a console command (cw_hacksilver, cw_relic, cw_pardon, cw_discord)
  wait SECONDS              time passes
  end                       the world ends (the mod saves)";

        public static int Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : "host-data";
            string world = args.Length > 1 ? args[1] : "Midgard";
            string host = args.Length > 2 ? args[2] : "Host";
            var session = Session.Start(folder, world, host);
            System.Console.WriteLine($"World '{world}' started with {session.Plugins.Count} plug-in(s); host player '{host}'.");
            System.Console.WriteLine(Usage);
            Print(session);
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                System.Console.WriteLine("> " + line);
                try
                {
                    switch (words[0].ToLowerInvariant())
                    {
                        case "join": session.Join(words[1]); break;
                        case "leave": session.Leave(words[1]); break;
                        case "console": session.Console(string.Join(" ", words.Skip(1))); break;
                        case "wait": session.Wait(float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture)); break;
                        case "end": session.End(); Print(session); return 0;
                        default:
                            if (!session.Players.ContainsKey(words[0])) { System.Console.WriteLine("No player " + words[0] + ".\n" + Usage); continue; }
                            session.Command(words[0], words.Length > 1 ? words[1] : "info", words.Skip(2).ToArray());
                            break;
                    }
                }
                catch (Exception e) { System.Console.WriteLine("! " + e.Message); }
                Print(session);
            }
            session.End();
            Print(session);
            return 0;
        }

        static void Print(Session session)
        {
            foreach (var line in session.TakeShown()) System.Console.WriteLine("  " + line);
        }
    }
}
