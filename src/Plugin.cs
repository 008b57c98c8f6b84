/*
 * Startup, per-frame and teardown hooks for the mod. Awake sets up logging, localization, settings
 * and patches once. Update passes each frame's delta time to the server tick, which runs only on a
 * server, and to the client and UI systems. OnDestroy shuts down windows, assets and audio, then
 * removes the patches this plug-in owns.
 */
using System.IO;
using BepInEx;
using ClanWars.Client;
using ClanWars.Deeds;
using ClanWars.I18n;
using ClanWars.Moshpits;
using ClanWars.Patches;
using ClanWars.Relics;
using ClanWars.Server;
using ClanWars.Store;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars
{
    // The plug-in the mod loader starts: it binds the settings, applies every patch and drives the
    // per-frame entries of the server and the client.
    [BepInPlugin(Id, "Clan Wars", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Id = "clanwars";
        // The version the join handshake sends.
        public const string Version = "1.2.3";

        public static Harmony Patcher;

        void Awake()
        {
            Log.Init(Logger);
            // The folder holding the plug-in assembly; localization and the relic voices load
            // their files from it.
            string folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            LocalizationRuntime.Initialize(folder);
            ModConfig.Bind(Config);
            // Runs after Bind, over the same config the settings were just bound into.
            LocalizationRuntime.LocalizeConfig(Config);
            Patcher = new Harmony(Id);
            Patcher.PatchAll();
            // Uses the same Harmony instance as PatchAll, so UnpatchAll(Id) in OnDestroy also
            // removes these hooks.
            SeasonSettingsHooks.Apply(Patcher);
            RelicAudio.LoadVoices(this, folder);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // Server work runs only when Compat.IsServer() holds, and the ?. skips it while no
            // server instance exists.
            if (Compat.IsServer()) ClanServer.Instance?.Update(dt);
            ClanClient.Instance.Update(dt);
            LocalizationRuntime.Update(Time.time);
            ClanUI.Update(dt);
            PadNav.Update();
            BattleTable.Update();
            TradePostButton.Update();
            CharacterReport.Update();
            ClanStyle.Update(dt);
            ClaimLock.Update();
            CaptureHud.Update();
            DeedHud.Update();
            SeasonCountdown.Update();
            Journey.Update();
            ClanBattleField.Update();
            MoshpitBattles.Update();
            MoshpitShield.Update();
            RaidShield.Update();
            PeaceShield.Update();
            Sanctuary.Update();
            RaidParticipation.Update();
            TameWar.Update();
            RelicClient.Update();
            MoshpitPortals.UpdateHammer();
            StoreWindow.Update();
            WarlordWindow.Update();
            ClanBanner.Update();
        }

        void OnDestroy()
        {
            StoreWindow.Destroy();
            WarlordWindow.Destroy();
            CaptureHud.Destroy();
            ClanArt.Shutdown();
            ShieldVisual.Shutdown();
            ClanStyle.Shutdown();
            UiStyle.Shutdown();
            BoundedTextFit.Shutdown();
            ClanWard.Shutdown();
            ClanOutpostFlag.Shutdown();
            RelicAudio.Shutdown();
            RelicFx.Shutdown();
            RelicItems.Shutdown();
            MoshpitPrefabs.Shutdown();
            StoreItems.Shutdown();
            KitItems.Shutdown();
            ClanBanner.Shutdown();
            LocalizationRuntime.Shutdown();
            // Patcher stays null if Awake stopped before creating it; the ?. then skips
            // unpatching.
            Patcher?.UnpatchAll(Id);
        }
    }
}
