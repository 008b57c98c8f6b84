/*
 * Turns relic and boss data into display text for players. Where picks a phrase from the relic's
 * place, colours some of them with rich-text tags, and falls back to localized text when a holder
 * has no name. Boss and Relic look a name up in its definition and fall back to the raw key.
 */
using ClanWars.I18n;
using ClanWars.Model;

namespace ClanWars.Relics
{
    // Where a relic is, in words a player can read, and boss and relic names
    // from their definitions.
    public static class RelicText
    {
        public static string Where(UiRelic r)
        {
            // A relic that does not exist reads as absent whatever its stored place, so place is
            // checked only for relics in the world.
            if (r == null || !r.exists) return "<color=#9A8C74>Not in the world</color>";
            switch ((RelicPlace)r.place)
            {
                case RelicPlace.Shrine:  return "<color=#FFD37A>Protected by Odin</color>";
                // On the ground, only the Available lifecycle gets the green "may be claimed"
                // text; any other lifecycle reads plainly as Dropped.
                case RelicPlace.Ground:  return r.lifecycle == (int)RelicLifecycle.Available
                                             ? "<color=#7CFC00>Available - may be claimed</color>"
                                             : "Dropped";
                case RelicPlace.Container:  return "Stored";
                case RelicPlace.Cart:       return "In a cart";
                case RelicPlace.Ship:       return "In ship cargo";
                case RelicPlace.Tombstone:  return "In a tombstone";
                case RelicPlace.ItemStand:  return "On an item stand";
                case RelicPlace.Carried:
                    return !string.IsNullOrEmpty(r.holderName)
                        ? "Carried by " + r.holderName
                        : LocalizationRuntime.SourceText("ui.relic.carried_unknown");
                case RelicPlace.Equipped:
                    return !string.IsNullOrEmpty(r.holderName)
                        ? "<color=#FF9060>Equipped by " + r.holderName + "</color>"
                        : LocalizationRuntime.SourceText("ui.relic.equipped_unknown");
                case RelicPlace.Missing:    return "<color=#9A8C74>Location uncertain</color>";
                // A place value outside the enum gives an empty string.
                default:                    return "";
            }
        }

        public static string Boss(string key)
        {
            // Without a definition the key itself is shown, and a null key gives "" rather than
            // null.
            return BossDef.ByKey(key)?.Name ?? key ?? "";
        }

        public static string Relic(string key)
        {
            return RelicDef.ByKey(key)?.Name ?? key ?? "";
        }
    }
}
