using System;
using HarmonyLib;

namespace ClanWars.Patches
{
    /// <summary>Runs each step on its own: a step that throws must not take the rest with it and
    /// leave the world half set up.</summary>
    internal static class WorldSteps
    {
        internal static void Clean(Action action)
        {
            // The full exception, stack trace included, is logged, and the next step still runs.
            try { action(); } catch (Exception e) { ClanWars.Util.Log.Error(e.ToString()); }
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    public static class Game_Start_Patch
    {
        static void Postfix()
        {
            // Settings are reloaded first, so the steps after it read this world's configuration.
            WorldSteps.Clean(ModConfig.Reload);
            WorldSteps.Clean(ClanWard.ForgetSpawn);
            WorldSteps.Clean(ClanWars.Client.Sanctuary.Forget);
            WorldSteps.Clean(ClanWars.Client.RaidShield.Forget);
            WorldSteps.Clean(ClanWars.Client.PeaceShield.Forget);
            WorldSteps.Clean(ClanWars.Client.MoshpitBattles.Forget);
            WorldSteps.Clean(ClanWars.Client.MoshpitShield.Forget);
            // A fast travel in the previous world (or the main menu) may have left its marker
            // and banner behind.
            WorldSteps.Clean(ClanWars.Client.MoshpitTravel.Forget);
            WorldSteps.Clean(ClanWars.Moshpits.MoshpitRuinsView.Forget);
            WorldSteps.Clean(ClanWars.Client.MoshpitHonours.Forget);
            WorldSteps.Clean(ClanWars.Client.ClanBattleField.Forget);
            // And the same for anyone mid-way through the relic errand.
            WorldSteps.Clean(ClanWars.Client.Journey.Forget);
            // A new world must find no badge, no title and no spinner left standing.
            WorldSteps.Clean(ClanWars.Client.Sanctuary.ReleaseSharedVisuals);
            WorldSteps.Clean(ClanWars.Client.WarMap.ShutdownUi);
            WorldSteps.Clean(ClanWars.Client.WarMap.ReleaseOwnedResources);
            // A previous world's banner must not outlive the change either.
            WorldSteps.Clean(ClanWars.Client.ClanStyle.Forget);
            // A previous world's verdict must not live on into this one.
            WorldSteps.Clean(AttackClassifier.Forget);
            // RPCs are registered after the client state has been cleared, so no handler fires on
            // state left from the previous world.
            WorldSteps.Clean(ClanWars.Net.Rpc.RegisterAll);
            WorldSteps.Clean(ValheimPlusTameBypass.Apply);
            WorldSteps.Clean(TargetPortalClanMode.Apply);
            WorldSteps.Clean(TargetPortalClanMode.RegisterRpc);
            // The client is reset before the server starts, so a host begins from an empty client
            // state.
            WorldSteps.Clean(ClanWars.Client.ClanClient.Instance.Reset);
            // In single-player or on a listen host the same game instance is also the server,
            // so the server-only machinery is started here.
            if (ClanWars.Util.Compat.IsServer())
                WorldSteps.Clean(() => ClanWars.Server.ClanServer.Start(ClanWars.Util.Compat.WorldName()));
        }
    }

    /// <summary>
    /// Shutdown. On the server, carried relics are laid back down before the world goes, and
    /// every client-side piece is torn down; the postfix then stops the server and resets the
    /// client.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    public static class ZNet_Shutdown_Patch
    {
        /// <summary>
        /// The prefix runs before the network closes, so carried relics can still be laid down and
        /// saved.
        /// </summary>
        static void Prefix()
        {
            try
            {
                var server = ClanWars.Util.Compat.IsServer()
                    ? ClanWars.Server.ClanServer.Instance : null;
                // Wrapped apart from the steps below, so a failure here does not stop the client
                // teardown.
                server?.LayDownCarriedForShutdown();
            }
            catch (Exception e) { ClanWars.Util.Log.Error("Carried relics could not be laid down at shutdown: " + e); }
            WorldSteps.Clean(ClanWars.Client.ClanUI.Destroy);
            WorldSteps.Clean(ClanWars.Client.TradePostButton.Destroy);
            WorldSteps.Clean(ClanWars.Client.WardChestLayout.Shutdown);
            WorldSteps.Clean(ClanWars.Client.BedRespawn.Reset);
            // MoshpitTravel is cleared here as well as at Game.Start, because the singleplayer
            // main menu outlives the world.
            WorldSteps.Clean(ClanWars.Client.MoshpitTravel.Forget);
            // Plus its marker and banner: the singleplayer main menu outlives the world.
            WorldSteps.Clean(ClanWars.Client.MoshpitShield.Forget);
            WorldSteps.Clean(ClanWars.Client.Sanctuary.Forget);
            WorldSteps.Clean(ClanWars.Client.RaidShield.Forget);
            WorldSteps.Clean(ClanWars.Client.PeaceShield.Forget);
            WorldSteps.Clean(ClanWars.Client.MoshpitBattles.Forget);
            WorldSteps.Clean(ClanWars.Moshpits.MoshpitRuinsView.Forget);
            WorldSteps.Clean(ClanWars.Client.MoshpitHonours.Forget);
            WorldSteps.Clean(ClanWars.Client.ClanBattleField.Forget);
            WorldSteps.Clean(ClanWars.Client.Journey.Forget);
            WorldSteps.Clean(ClanWars.Client.Sanctuary.ReleaseSharedVisuals);
            WorldSteps.Clean(ClanWars.Client.WarMap.ShutdownUi);
            WorldSteps.Clean(ClanWars.Client.ClanStyle.Forget);
            WorldSteps.Clean(AttackClassifier.Forget);
        }

        static void Postfix()
        {
            // The shutdown save is acknowledged before the server stops.
            WorldSteps.Clean(ClanWars.Server.ClanServer.AcknowledgeShutdownSave);
            WorldSteps.Clean(ClanWars.Server.ClanServer.Stop);
            // Set outside any try, so the next world never inherits a load verdict.
            ClanWars.Server.ClanServer.WorldLoaded = false;
            WorldSteps.Clean(ClanWars.Client.ClanClient.Instance.Reset);
            WorldSteps.Clean(ClanWars.Util.WorldHealth.Forget);
        }
    }

    /// <summary>Server-side: the player is leaving, so what the server holds for the peer and the
    /// watch on their handshake are dropped - a stale timer must not kick the next session off.</summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    public static class ZNet_Disconnect_Patch
    {
        static void Prefix(ZNetPeer peer)
        {
            if (peer == null) return;
            // Each step is wrapped on its own, so a failure to forget the peer still lets the
            // handshake watch be dropped.
            Step(() => ClanWars.Server.ClanServer.Instance?.ForgetPeer(peer.m_uid));
            Step(() => ClanWars.Net.Handshake.Forget(peer.m_rpc));
        }

        static void Step(Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                // A failure here can repeat with every disconnect, so it is noted at most once a
                // minute, which still says the step is broken.
                ClanWars.Util.Log.ErrorSeldom("disconnect",
                    ClanWars.I18n.LocalizationRuntime.Diagnostic("diagnostic.server.disconnect_failed",
                        new System.Collections.Generic.Dictionary<string, string> { ["detail"] = e.ToString() }),
                    TimeSpan.FromMinutes(1));
            }
        }
    }

    /// <summary>
    /// Whether the world loaded without error; when it did not, Clan Wars does not match its
    /// records against it this session.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.ServerLoadWorld))]
    public static class ZNet_ServerLoadWorld_Patch
    {
        static void Postfix()
        {
            // A failed load is recorded here, and server code reads WorldLoaded before matching
            // its records against the world.
            ClanWars.Server.ClanServer.WorldLoaded = !ZNet.m_loadError;
            if (ZNet.m_loadError)
                ClanWars.Util.Log.Error("The world did not load correctly, so Clan Wars does not match its records against it this session.");
        }
    }
}
