/*
 * Names three store kinds: Upgrade is 0, Unlock 1, Trinket 2.
 */
namespace ClanWars.Store
{
    public enum StoreKind { Upgrade, Unlock, Trinket }
}
