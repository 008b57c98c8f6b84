using System.Collections.Generic;
using ClanWars.Model;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Client
{
    /// <summary>
    /// A lock on chests that stand where no clan holds the ground.
    /// </summary>
    /// <remarks>
    /// A chest on ground no clan holds does not open, whether its owner is online or not.
    /// Only the local machine enforces it: a modified client can always refuse its own
    /// check. What it buys is that the casual player is stopped.
    /// </remarks>
    public static class ChestLock
    {
        static float _nextNotice;

        /// <summary>Is this chest shut against its player right now?</summary>
        public static bool Shut(Container container)
        {
            // On unclaimed ground a chest is shut even to its builder. Ownership plays no part
            // here.
            return Lockable(container) && ClanClient.Instance.ClanHolding(container.transform.position, 0f) == null;
        }

        static bool Lockable(Container container)
        {
            ClanClient client = ClanClient.Instance;
            if (container == null || !client.Rules.chestsNeedClanGround) return false;
            Piece piece = container.GetComponent<Piece>();
            // Chests the world generated, rather than a player placed, are never locked.
            if (piece == null || !piece.IsPlacedByPlayer()) return false;

            GameObject go = container.gameObject;

            // A ward or an outpost flag must open on any land, or a clan could never
            // be set up to hold ground they do not already have.
            if (ClanWard.Is(go) || ClanOutpostFlag.Is(go)) return false;

            // A chest on a ship or a cart is left to ClaimLock.
            return ClaimLock.Vehicle(container) == null;
        }

        /// <summary>
        /// Should this chest refuse to be smashed, because no clan holds where it stands?
        /// </summary>
        /// <remarks>
        /// The same test <see cref="Shut"/> uses, plus the thing it lacks: a chest still holding
        /// something. A chest that is empty can be taken apart even on unheld ground; a chest
        /// full of goods cannot, which is what keeps the lock from being defeated by throwing
        /// a hammer at the lid.
        /// </remarks>
        public static bool Unbreakable(Component piece, long playerId)
        {
            Container c = piece != null ? piece.GetComponentInChildren<Container>() : null;
            if (c == null) return false;
            // A chest's own authority, or a boat that holds a chest's cargo: the two are one
            // decision, and the one reason saying why is given from both rather than twice.
            return Shut(c) && Holds(c) || (playerId != 0L && CargoKept(c, playerId));
        }

        static bool Holds(Container container)
        {
            Inventory inv = container.GetInventory();
            return inv != null && inv.NrOfItems() > 0;
        }

        /// <summary>
        /// Why the hammer will not answer, or null where this class has no quarrel with it.
        /// </summary>
        /// <remarks>
        /// Only the chest's own refusal has a reason to give: a cargo chest's is ClaimLock's,
        /// which says whose deck it is on rather than that nobody holds it.
        /// </remarks>
        public static string WhyUnbreakable(Component piece, long playerId)
        {
            Container c = piece != null ? piece.GetComponentInChildren<Container>() : null;
            if (c == null) return null;
            // While claims have not arrived, Shut sees no holder, so the reason given is "still
            // loading" rather than "no clan".
            if (Shut(c) && Holds(c))
                return ClanClient.Instance.ClaimsKnown
                    ? "No clan holds this ground. The chest cannot be broken or taken down until one does."
                    : ClaimLock.Loading;
            if (playerId == 0L || !CargoKept(c, playerId)) return null;
            return ClaimLock.Why(c);
        }

        static bool CargoKept(Container container, long playerId)
        {
            ClanClient client = ClanClient.Instance;
            if (!client.Rules.chestsNeedClanGround) return false;
            Component vehicle = ClaimLock.Vehicle(container);
            return vehicle != null
                && client.ClanHolding(vehicle.transform.position, 0f) == null
                && ClaimLock.ShutFor(container, playerId);
        }

        /// <summary>
        /// As Unbreakable, but without a local player: judged against the remover's clan.
        /// </summary>
        public static bool KeptOnServer(Component piece, string removerClan)
        {
            Container c = piece != null ? piece.GetComponentInChildren<Container>() : null;
            if (c == null || !ClanClient.Instance.Rules.chestsNeedClanGround) return false;
            Component vehicle = ClaimLock.Vehicle(c);
            // The server has no local player, so the boat branch goes by the written clan alone.
            // An unknown clan keeps nothing.
            if (vehicle == null) return Lockable(c) && Holds(c);
            string clan = ClaimLock.ClanOf(vehicle);
            return clan != null && clan != removerClan;
        }

        public static void Explain()
        {
            if (Time.time < _nextNotice) return;
            // The 3 seconds are measured in game time, so the notice cannot repeat every frame
            // while the player holds the key.
            _nextNotice = Time.time + 3f;
            Compat.ShowCenterMessage(ClanClient.Instance.ClaimsKnown
                ? "No clan holds this ground. The chest stays shut until one does."
                : ClaimLock.Loading);
        }
    }

    /// <summary>
    /// The same rule, applied to ships, carts and what they carry.
    /// </summary>
    public static class ClaimLock
    {
        const float StampEvery = 2f;

        // Read on every piece built and every boat entered, so the read is a field.
        internal static readonly int ClanKey = "cw_vehicle_clan".GetStableHashCode();

        static float _nextNotice;
        static float _nextStamp;

        public const string Loading = "The clan lands around you are still arriving. Try again in a moment.";

        /// <summary>Is this off limits to its player right now?</summary>
        public static bool Shut(Component thing)
        {
            return ShutFor(thing, Compat.GetPlayerId(Player.m_localPlayer));
        }

        /// <summary>
        /// Is this shut against a given clan member? Taken from the vehicle's own record of
        /// who owns it rather than from where it happens to stand now. Only where no owner
        /// is known does the standing ground decide it.
        /// </summary>
        public static bool ShutFor(Component thing, long playerId)
        {
            ClanClient client = ClanClient.Instance;
            // A player id of 0, which means no known player, is never shut out.
            if (thing == null || playerId == 0L) return false;

            switch (OwnerOf(thing, out string builderClan, out long builder))
            {
                case Owner.Clan:
                    // Shut to anyone who is not in that clan.
                    return client.ClanIdOf(playerId) != builderClan;
                case Owner.Builder:
                    // With no clan known, only the builder personally may use it.
                    return builder != playerId;
            }

            // No owner recorded: judge it by where it stands. Until the claims have
            // arrived it stays shut.
            if (!client.ClaimsKnown) return true;
            string holder = client.ClanHolding(thing.transform.position, 0f);
            if (holder == null) return false;
            return client.ClanIdOf(playerId) != holder;
        }

        /// <summary>The cart or ship this stands on, or null.</summary>
        public static Component Vehicle(Component thing)
        {
            if (thing == null) return null;
            Vagon cart = thing.GetComponentInParent<Vagon>();
            if (cart != null) return cart;
            return thing.GetComponentInParent<Ship>();
        }

        static Owner OwnerOf(Component thing, out string clan, out long builder)
        {
            ClanClient client = ClanClient.Instance;

            clan = null;
            builder = 0L;

            Component vehicle = Vehicle(thing);
            if (vehicle == null) return Owner.Ground;

            Piece piece = vehicle.GetComponentInParent<Piece>();
            builder = piece != null ? piece.GetCreator() : 0L;

            // The clan written on the vehicle, or else its builder's clan.
            clan = Written(vehicle);
            // The builder's clan is a fallback for vehicles that have not been stamped yet. It can
            // differ from a stamp that was written earlier.
            if (string.IsNullOrEmpty(clan)) clan = builder != 0L ? client.ClanIdOf(builder) : null;

            if (clan != null)
            {
                // Someone else's while the clan still exists to own it. Once it is
                // disbanded, standing ground decides instead, so that a boat facing an
                // extinct clan is not locked forever. Only after the clan list has
                // arrived: until then "no such clan" means "not fetched yet".
                if (!client.HasClanTable || client.ClanById(clan) != null) return Owner.Clan;
                return Owner.Ground;
            }

            return builder != 0L ? Owner.Builder : Owner.Ground;
        }

        /// <summary>The clan a boat answers to, for the claim note and nothing else.</summary>
        public static string ClanOf(Component vehicle)
        {
            return OwnerOf(vehicle, out string clanId, out _) == Owner.Clan ? clanId : null;
        }

        static string Written(Component vehicle)
        {
            ZNetView view = vehicle.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return null;
            string clan = view.GetZDO().GetString(ClanKey, "");
            return clan.Length > 0 ? clan : null;
        }

        // Ships and carts seen so far, each stamped with its builder's clan once one is known.
        static readonly HashSet<Component> _vehicles = new HashSet<Component>();
        static readonly List<Component> _gone = new List<Component>();

        /// <summary>
        /// Note a ship or a wagon, so its clan is written to it once one is known.
        /// </summary>
        public static void Track(Component vehicle)
        {
            if (vehicle != null) _vehicles.Add(vehicle);
        }

        /// <summary>
        /// Once in a while, write its builder's clan onto each tracked vehicle this machine owns.
        /// </summary>
        /// <remarks>
        /// Only once the clan list has arrived, and only where nothing is written yet: what
        /// this writes decides who else is shut out, and writing once is enough.
        /// </remarks>
        public static void Update()
        {
            if (Time.time < _nextStamp) return;
            _nextStamp = Time.time + StampEvery;

            ClanClient client = ClanClient.Instance;

            _gone.Clear();
            foreach (Component vehicle in _vehicles)
            {
                if (vehicle == null)
                {
                    _gone.Add(vehicle);
                    continue;
                }
                // Dead entries are still collected before this skip, so the set is pruned even
                // before the table arrives.
                if (!client.HasClanTable) continue;

                ZNetView view = vehicle.GetComponent<ZNetView>();
                // Only the ZDO owner writes, so two machines never race to stamp the same vehicle.
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;

                ZDO zdo = view.GetZDO();
                // The first stamp is never overwritten, even if the builder later changes clan.
                if (zdo.GetString(ClanKey, "").Length > 0) continue;

                // Its own owner's clan, which is what every other machine reads back.
                Piece piece = vehicle.GetComponentInParent<Piece>();
                long builder = piece != null ? piece.GetCreator() : 0L;
                string clanId = builder != 0L ? client.ClanIdOf(builder) : null;
                if (clanId != null) zdo.Set(ClanKey, clanId);
            }
            // Removal is deferred to this second loop because a HashSet cannot be changed while it
            // is being enumerated.
            foreach (Component vehicle in _gone) _vehicles.Remove(vehicle);
        }

        /// <summary>The clan tag holding the ground here, or "?" where none is known.</summary>
        public static string HolderTag(Component thing)
        {
            ClanClient client = ClanClient.Instance;
            string id = thing != null ? client.ClanHolding(thing.transform.position, 0f) : null;
            SyncClan sc = id != null ? client.ClanById(id) : null;
            return sc != null ? sc.tag : "?";
        }

        // By the clan's id, which is all the boat's own record holds.
        static string TagOf(string clanId)
        {
            SyncClan sc = ClanClient.Instance.ClanById(clanId);
            return sc != null ? sc.tag : "?";
        }

        /// <summary>Who it belongs to, for the hover text.</summary>
        public static string Note(Component thing)
        {
            switch (OwnerOf(thing, out string builderClan, out _))
            {
                case Owner.Clan: return "\n<color=#FF6060>Belongs to [" + TagOf(builderClan) + "]</color>";
                case Owner.Builder: return "\n<color=#FF6060>Belongs to another player</color>";
            }
            return "\n<color=#FF6060>Claimed by [" + HolderTag(thing) + "]</color>";
        }

        /// <summary>Say why, and not too often.</summary>
        public static void Explain(Component thing)
        {
            if (Time.time < _nextNotice) return;
            _nextNotice = Time.time + 3f;
            Compat.ShowCenterMessage(Why(thing));
        }

        /// <summary>The message the lock prints, without printing it.</summary>
        public static string Why(Component thing)
        {
            switch (OwnerOf(thing, out string builderClan, out _))
            {
                case Owner.Clan: return "This belongs to [" + TagOf(builderClan) + "]. It is not yours to use.";
                case Owner.Builder: return "This belongs to another player. It is not yours to use.";
            }
            return !ClanClient.Instance.ClaimsKnown
                ? Loading
                : "This stands on [" + HolderTag(thing) + "]'s land. It is not yours to use.";
        }

        enum Owner
        {
            Ground,
            Clan,
            Builder
        }
    }
}
