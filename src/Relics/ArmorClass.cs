/*
 * Names two armour classes; Light is 0 and Heavy is 1.
 */
namespace ClanWars.Relics;

public enum ArmorClass
{
    Light,
    Heavy
}
