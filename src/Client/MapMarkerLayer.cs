namespace ClanWars.Client
{
    public enum MapMarkerType
    {
        OwnWard, AlliedWard, EnemyWard,
        OwnOutpost, AlliedOutpost, EnemyOutpost,
        TradePost, AllyTradePost,
        Caravan, Raven, Raid,
        RelicMilitary, RelicEconomic,
        Moshpit,
        // A portal of the clan's shared portal network.
        ClanPortal,
        // The portal at world spawn.
        WorldSpawn,
        // A boss' summoning altar.
        BossAltar
    }

    public enum MapOverlay
    {
        None,
        OdinProtection,
        Contested,
        // A relic carried by a player.
        Carried
    }
}
