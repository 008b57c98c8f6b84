// The host example's console: one line a player action from standard input, and what each player is shown after it.
using System;
using System.Linq;

namespace Host
{
    /// <summary>
    /// Runs the host example as a console loop: each input line is one player action, which is
    /// handed to a Session method chosen by its first word, and after each line the lines the
    /// session has to show are printed.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The help text, printed once at start and again whenever a line's first word is neither a
        /// known action nor a joined player's name; being a verbatim string, it keeps its line
        /// breaks as written.
        /// </summary>
        const string Usage = @"Lines (one player action each):
  join NAME                 a player joins the world
  leave NAME                a player leaves
  carry NAME ITEM AMOUNT    a player's character gains items away from this world (its file holds them at the next join)
  version VERSION           the Clan Wars version the games of players joining from now on run
  NAME VERB [ARGS...]       a player's clan command (e.g. 'Host create WOLF 1 1 Wolves': tag, colour, emblem, name; 'Ann info')
  console LINE              the host's player types a console command (cw_hacksilver, cw_relic, cw_pardon, cw_discord)
  move NAME X Z             a player walks to a point
  place NAME PIECE X Z      a player places a piece (piece_chest_wood, bed, ClanWard, portal_wood, ...)
  give NAME ITEM AMOUNT     items into a player's inventory
  put NAME ITEM AMOUNT      items into the chest nearest the player
  take NAME ITEM AMOUNT     items out of the chest nearest the player, into the player's inventory
  hit NAME TARGET DAMAGE [KIND]  a player hits another player (TARGET a name; the blow runs in the attacker's game,
                            then, when not refused there, in that player's game)
                            or the piece or creature nearest a point (TARGET X,Z), of a damage type (KIND: slash,
                            the default, blunt, pierce, chop, pickaxe, fire, frost, lightning, poison, spirit; pierce
                            and fire are a bow's arrow), or the tamed wolf (TARGET wolf; NAME nobody: a blow with no
                            attacker)
  tame NAME                 a wolf is tamed beside a player
  engage NAME               the tamed wolf's AI turns on a player
  look NAME X Z             a player looks at the piece nearest a point (then e.g. key F4)
  table NAME                a remote player opens its clan's cartography table (the nearest), as its F4 does
  answer NAME               that player answers the clan battle its clan is challenged to, with no wager of its own
  map [close]               the host's player opens the large map (the War Map) and reads its pins, or shuts it
  key KEY                   the host's player presses a key (F6 clan window, F4 battle table, H guide)
  screen                    the texts on the host's screen
  use NAME X Z [alt]        a player uses the thing nearest a point (chest, door, station, portal, map table, cart, ship, grave,
                            the Viking Quartermaster, the Warlord;
                            alt: with the alternative key, e.g. TargetPortal's mode)
  grave NAME X Z            a player falls there and leaves a grave
  land                      the clan wards and outposts that claim land, with their ids
  press TEXT                the host's player presses the button with that text
  creature NAME X Z HEALTH  a creature comes into the world (Eikthyr and the other bosses' prefabs are bosses)
  strike NAME CREATURE DMG  a player strikes the nearest creature of that prefab
  pickup NAME PREFAB        a player takes up the nearest item of that prefab lying in the world
  equip NAME ITEM           a player equips an item from its pack (e.g. CW_Trinket_huntsman)
  biome BIOME               the world's land becomes that biome (Plains for moshpits)
  topit NAME N              a player walks to the N-th moshpit on the map
  built NAME PIECE X Z      a remote player's own game has placed a piece (its client's checks ran there)
  look                      the host's player looks at (hovers) the nearest usable thing or piece
  use                       the host's player uses (E) the nearest usable thing (a portal, a Vegvisir, ...)
  moder X Z                 Moder (the boss) dies at a point; the players near are credited
  fill FIELD TEXT           the host's player types TEXT into the field with that hint (Tag, Name, ...)
  die NAME                  a player dies of the world (a fall)
  say NAME TEXT             a player says a line in chat
  name NAME                 the name the host's player sees over a player
  click X Z [right]         the host's player clicks the large map over a world point
  inventory [chest|close]   the host's player opens the inventory (or the nearest chest's window), or shuts it
  wait SECONDS              time passes
  pass SECONDS              time passes on the wall clock too (caravans, escrow deadlines, answers from the Discord bot)
  chest NAME                the id of the chest nearest a player (as its client sends it: tradepost, trade)
  type TEXT                 the host's player types into the focused text box and presses Enter
  save                      the game saves the world
  end                       the world ends (the mod saves)";

        /// <summary>
        /// The optional arguments are the data folder, the world name and the host player's name;
        /// both a typed "end" and the end of input end the session, print its last lines and return
        /// 0.
        /// </summary>
        public static int Main(string[] args)
        {
            // A missing argument takes its default; e.g. running with no arguments starts world
            // 'Midgard' in folder 'host-data' with host 'Host'.
            string folder = args.Length > 0 ? args[0] : "host-data";
            string world = args.Length > 1 ? args[1] : "Midgard";
            string host = args.Length > 2 ? args[2] : "Host";
            var session = Session.Start(folder, world, host);
            System.Console.WriteLine($"World '{world}' started with {session.Plugins.Count} plug-in(s); host player '{host}'.");
            System.Console.WriteLine(Usage);
            // Prints what the session produced while starting, before the first line is read.
            Print(session);
            string line;
            // The wolf from the latest "tame", kept across lines so that "engage" and "hit NAME
            // wolf" act on it; until a tame it is null, and those lines then fail inside the try
            // below and show as an error line.
            Character wolf = null;
            // ReadLine gives null when input runs out; the loop then ends and the world is ended
            // below, as "end" would do.
            while ((line = System.Console.ReadLine()) != null)
            {
                // Empty entries are dropped so repeated spaces don't make empty words; e.g. "move
                // Ann 3 4" splits into four words.
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Blank lines and lines starting with # are skipped with no echo and no print, so
                // a script of actions can hold its own comments.
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                // Echoes the action so a transcript shows each line above the output it caused.
                System.Console.WriteLine("> " + line);
                // A line with too few words, a number or key name that won't parse, or any other
                // exception is caught below and printed as "! message", and reading goes on.
                try
                {
                    // Only the action word is lowered; names, items and texts keep the case they
                    // were typed in.
                    switch (words[0].ToLowerInvariant())
                    {
                        case "join": session.Join(words[1]); break;
                        case "leave": session.Leave(words[1]); break;
                        case "carry": session.Carry(words[1], words[2], int.Parse(words[3])); break;
                        case "version": session.ClientVersion = words[1]; break;
                        // The words after the first are rejoined with single spaces, so runs of
                        // spaces inside the text are lost; say, press, fill and type rebuild their
                        // text the same way.
                        case "console": session.Console(string.Join(" ", words.Skip(1))); break;
                        case "move": session.Move(words[1], F(words[2]), F(words[3])); break;
                        // Place's result is only checked against null, to print whether the piece
                        // was placed.
                        case "place": System.Console.WriteLine(session.Place(words[1], words[2], F(words[3]), F(words[4])) != null ? "  (placed)" : "  (not placed)"); break;
                        case "give": session.Give(words[1], words[2], int.Parse(words[3])); break;
                        case "put": session.Put(words[1], words[2], int.Parse(words[3])); break;
                        case "take": session.Take(words[1], words[2], int.Parse(words[3])); break;
                        case "table": session.OpenTableAs(words[1]); break;
                        case "answer": session.AnswerAs(words[1]); break;
                        // Each tame replaces the kept wolf; an earlier wolf stays in the world but
                        // can no longer be named from here.
                        case "tame": wolf = session.Tame(words[1]); break;
                        case "engage": session.Engage(wolf, words[1]); break;
                        // A case with a when guard is tried before the later unguarded case of the
                        // same word, so the bare "look" and "use" take no point, while longer
                        // lines fall through to the forms that read NAME X Z.
                        case "look" when words.Length == 1: System.Console.WriteLine("  (" + (session.Look()?.name ?? "nothing") + ")"); break;
                        case "use" when words.Length == 1: if (!session.Use()) System.Console.WriteLine("  (nothing to use)"); break;
                        case "look": session.Look(words[1], F(words[2]), F(words[3])); break;
                        // The word "nobody" as attacker becomes null, and Hit then damages the
                        // wolf with no attacker and without running in a player's game.
                        case "hit" when words[2] == "wolf":
                            session.Hit(wolf, words[1] == "nobody" ? null : words[1], F(words[3]));
                            System.Console.WriteLine("  (the wolf's health: " + wolf.GetHealth() + ")");
                            break;
                        // A TARGET with exactly one comma is a point; e.g. "hit Ann 3,4 20 fire"
                        // strikes the piece or creature nearest (3, 4) with 20 fire damage. Any
                        // other TARGET is a player's name and goes through Blow, which strikes
                        // that player's character, and KIND is null when not given.
                        case "hit":
                            var point = words[2].Split(',');
                            string kind = words.Length > 4 ? words[4] : null;
                            if (point.Length == 2) session.Hit(words[1], F(words[3]), F(point[0]), F(point[1]), kind);
                            else session.Blow(words[1], words[2], F(words[3]), kind);
                            break;
                        case "map" when words.Length > 1 && words[1] == "close": session.Map(false); break;
                        // Opens the large map, then prints each pin as "name (x, z)".
                        case "map": session.Map(true); foreach (var pin in session.MapPins()) System.Console.WriteLine("  | " + pin); break;
                        // The key name is parsed ignoring case, so "f6" gives KeyCode.F6; an
                        // unknown name throws and is reported.
                        case "key": session.Key(Enum.Parse<UnityEngine.KeyCode>(words[1], true)); break;
                        // The alternative key is used only when the fifth word is exactly "alt".
                        case "use": System.Console.WriteLine(session.Use(words[1], F(words[2]), F(words[3]), words.Length > 4 && words[4] == "alt") ? "  (used)" : "  (refused)"); break;
                        case "grave": session.Grave(words[1], F(words[2]), F(words[3])); break;
                        case "land": foreach (var text in session.Land()) System.Console.WriteLine("  | " + text); break;
                        case "screen": foreach (var text in session.Screen()) System.Console.WriteLine("  | " + text); break;
                        case "press": if (!session.Press(string.Join(" ", words.Skip(1)))) System.Console.WriteLine("  (no such button)"); break;
                        case "creature": session.Creature(words[1], F(words[2]), F(words[3]), F(words[4])); break;
                        case "strike": session.Strike(words[1], words[2], F(words[3])); break;
                        case "pickup": System.Console.WriteLine(session.PickUp(words[1], words[2]) ? "  (taken)" : "  (not taken)"); break;
                        case "equip": System.Console.WriteLine(session.Equip(words[1], words[2]) ? "  (equipped)" : "  (not equipped)"); break;
                        case "biome": session.Biome(words[1]); break;
                        // N counts from 1, since ToMoshpit reads the (N-1)-th entry of the map's
                        // moshpit list; 0 or a number past the list's end throws.
                        case "topit": System.Console.WriteLine("  (at " + session.ToMoshpit(words[1], int.Parse(words[2])) + ")"); break;
                        case "built": session.Built(words[1], words[2], F(words[3]), F(words[4])); break;
                        case "moder": session.ModerFalls(F(words[1]), F(words[2])); break;
                        // The first word after "fill" is the field's hint; the rest, rejoined, is
                        // the text typed into that field.
                        case "fill": if (!session.Type(words[1], string.Join(" ", words.Skip(2)))) System.Console.WriteLine("  (no such field)"); break;
                        case "die": session.Die(words[1]); break;
                        case "say": session.Say(words[1], string.Join(" ", words.Skip(2))); break;
                        case "name": System.Console.WriteLine("  " + session.NameOver(words[1])); break;
                        case "click": session.ClickMap(F(words[1]), F(words[2]), words.Length > 3 && words[3] == "right"); break;
                        case "inventory":
                            if (words.Length > 1 && words[1] == "close") session.CloseInventory();
                            else if (words.Length > 1 && words[1] == "chest") { if (!session.OpenChest()) System.Console.WriteLine("  (not opened)"); }
                            else session.OpenInventory();
                            break;
                        case "wait": session.Wait(F(words[1])); break;
                        case "pass": session.RealTime(F(words[1])); break;
                        // Prints the id of the chest nearest the player, its parts joined with
                        // spaces.
                        case "chest": System.Console.WriteLine("  chest " + string.Join(" ", Session.ChestId(session.NearestChest(words[1])))); break;
                        case "type": if (!session.Type(string.Join(" ", words.Skip(1)))) System.Console.WriteLine("  (no text box)"); break;
                        case "save": session.SaveWorld(); break;
                        // Ends the session and prints its last lines, then returns at once without
                        // reading any more input.
                        case "end": session.End(); Print(session); return 0;
                        default:
                            // Any other first word must be a joined player's name; otherwise the
                            // usage is shown again and continue skips the Print below.
                            if (!session.Players.ContainsKey(words[0])) { System.Console.WriteLine("No player " + words[0] + ".\n" + Usage); continue; }
                            // The second word is the clan verb, "info" when the line has only the
                            // name, and the rest are its arguments; e.g. "Ann" alone runs Ann's
                            // info.
                            session.Command(words[0], words.Length > 1 ? words[1] : "info", words.Skip(2).ToArray());
                            break;
                    }
                }
                catch (Exception e) { System.Console.WriteLine("! " + e.Message); }
                // Runs after every handled line, including one whose action failed, so output that
                // was queued before the failure is still shown.
                Print(session);
            }
            // Reached only when input ends without an "end" line.
            session.End();
            Print(session);
            return 0;
        }

        /// <summary>
        /// Numbers are parsed in the invariant culture, so "2.5" reads as two and a half on any
        /// machine.
        /// </summary>
        static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

        static void Print(Session session)
        {
            // Each line the session gives is printed indented by two spaces, under the echoed
            // action.
            foreach (var line in session.TakeShown()) System.Console.WriteLine("  " + line);
        }
    }
}
