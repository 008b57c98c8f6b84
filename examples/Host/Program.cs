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
  move NAME X Z             a player walks to a point
  place NAME PIECE X Z      a player places a piece (piece_chest_wood, bed, ClanWard, portal_wood, ...)
  give NAME ITEM AMOUNT     items into a player's inventory
  put NAME ITEM AMOUNT      items into the chest nearest the player
  hit NAME TARGET DAMAGE    a player hits another player (TARGET a name) or the piece nearest a point (TARGET X,Z)
  key KEY                   the host's player presses a key (F6 clan window, F4 battle table, H guide)
  screen                    the texts on the host's screen
  press TEXT                the host's player presses the button with that text
  type FIELD TEXT           the host's player types TEXT into the field with that hint (Tag, Name, ...)
  look X Z                  the host's player looks at the piece nearest a point (then e.g. key F4)
  use NAME X Z              a player uses the object nearest a point (a bed, a chest, a portal)
  die NAME                  a player dies of the world (a fall)
  say NAME TEXT             a player says a line in chat
  name NAME                 the name the host's player sees over a player
  map [close]               the host's player opens the large map (the War Map), or shuts it
  click X Z [right]         the host's player clicks the large map over a world point
  inventory [chest|close]   the host's player opens the inventory (or the nearest chest's window), or shuts it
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
                        case "move": session.Move(words[1], F(words[2]), F(words[3])); break;
                        case "place": System.Console.WriteLine(session.Place(words[1], words[2], F(words[3]), F(words[4])) != null ? "  (placed)" : "  (not placed)"); break;
                        case "give": session.Give(words[1], words[2], int.Parse(words[3])); break;
                        case "put": session.Put(words[1], words[2], int.Parse(words[3])); break;
                        case "hit":
                            var point = words[2].Split(',');
                            if (point.Length == 2) session.Hit(words[1], null, F(words[3]), F(point[0]), F(point[1]));
                            else session.Hit(words[1], words[2], F(words[3]));
                            break;
                        case "key": session.Key(Enum.Parse<UnityEngine.KeyCode>(words[1], true)); break;
                        case "screen": foreach (var text in session.Screen()) System.Console.WriteLine("  | " + text); break;
                        case "press": if (!session.Press(string.Join(" ", words.Skip(1)))) System.Console.WriteLine("  (no such button)"); break;
                        case "type": if (!session.Type(words[1], string.Join(" ", words.Skip(2)))) System.Console.WriteLine("  (no such field)"); break;
                        case "look": session.Look(F(words[1]), F(words[2])); break;
                        case "use": if (!session.Use(words[1], F(words[2]), F(words[3]))) System.Console.WriteLine("  (nothing happens)"); break;
                        case "die": session.Die(words[1]); break;
                        case "say": session.Say(words[1], string.Join(" ", words.Skip(2))); break;
                        case "name": System.Console.WriteLine("  " + session.NameOver(words[1])); break;
                        case "map": session.Map(words.Length < 2 || words[1] != "close"); break;
                        case "click": session.ClickMap(F(words[1]), F(words[2]), words.Length > 3 && words[3] == "right"); break;
                        case "inventory":
                            if (words.Length > 1 && words[1] == "close") session.CloseInventory();
                            else session.OpenInventory(words.Length > 1 && words[1] == "chest");
                            break;
                        case "wait": session.Wait(F(words[1])); break;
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

        static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

        static void Print(Session session)
        {
            foreach (var line in session.TakeShown()) System.Console.WriteLine("  " + line);
        }
    }
}
