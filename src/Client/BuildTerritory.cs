using System;
using System.Collections.Generic;
using System.Reflection;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Store;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Client
{
    /// <summary>
    /// Says whether a clan may build at a spot, so the hammer can be turned away when
    /// it may not.
    ///
    /// The server settles the real question again when each piece lands, so this only has to agree with it.
    /// </summary>
	public static class BuildTerritory {

		const float PlacedKeptSeconds = 10f;

		static readonly FieldInfo Ghost = AccessTools.Field (typeof (Player), "m_placementGhost");

		static List<string> _wilderness = [];
		static HashSet<string> _allowed = new(System.StringComparer.OrdinalIgnoreCase);
		static readonly Dictionary<long, Placed> _placed = new Dictionary<long, Placed> ();

		static HashSet<string> Wilderness () {
			// Rebuilt only when the rules hand over a new list.
			List<string> pieces = ClanClient.Instance.Rules.wildernessPieces;

			// A reference check is enough because the rules hand over a new list object when they
			// change, and it keeps the set from being rebuilt on every call.
			if (!ReferenceEquals (pieces, _wilderness)) {
				_wilderness = pieces;
				_allowed = new HashSet<string> (System.StringComparer.OrdinalIgnoreCase);
				if (pieces != null)
					foreach (string piece in pieces)
						if (!string.IsNullOrEmpty (piece))
							_allowed.Add (piece.Trim ());
			}

			return _allowed;
		}

		/// <summary>Where a piece is being placed: the ghost if there is one, else the piece, else the player.</summary>
		public static Vector3 PlacementPoint (Player player, Piece piece) {
			GameObject ghost = player != null && Ghost != null ? Ghost.GetValue (player) as GameObject : null;
			if (ghost != null)
				return ghost.transform.position;
			return piece != null ? piece.transform.position : player != null ? player.transform.position : Vector3.zero;
		}

		/// <summary>Where the player is building: the active ghost, else the player.</summary>
		public static Vector3 BuildPoint (Player player) {
			GameObject ghost = player != null && Ghost != null ? Ghost.GetValue (player) as GameObject : null;
			return ghost != null && ghost.activeSelf ? ghost.transform.position : player != null ? player.transform.position : Vector3.zero;
		}

		public static string Refusal (Piece piece, Vector3 at) {
			ClanClient client = ClanClient.Instance;
			if (piece == null)
				return null;

			if (ClanBattleField.Fighting)
				return "Nothing can be built during a clan battle";

			// MaybeIs is a quick first test before the full check on the GameObject.
			if (ClanBanner.MaybeIs (piece) && ClanBanner.Is (piece.gameObject)) {
				string bannerWhy = ClanBanner.Refusal (at);
				if (bannerWhy != null)
					return bannerWhy;
			}

			// The camp cap is checked before the territory rule, so it applies even when building
			// needs no territory.
			string campWhy = CampFull (piece, at);
			if (campWhy != null)
				return campWhy;

			if (!client.Rules.buildRequiresTerritory)
				return null;

			string name = Utils.GetPrefabName (piece.gameObject);

			// A plain cleared dirt path may be laid anywhere
			if (name == "path_v2") {
				TerrainOp.Settings plot = piece.GetComponent<TerrainOp> ()?.m_settings;
				// Only a dirt path that clears and does not level, raise or smooth the ground may
				// go anywhere; any other terrain change falls under the rules below.
				if (plot != null && plot.m_paintCleared && plot.m_paintType == TerrainModifier.PaintType.Dirt && !plot.m_level && !plot.m_raise && !plot.m_smooth)
					return null;
			}

			if (ClanWard.Is (piece.gameObject) || ClanOutpostFlag.Is (piece.gameObject))
				return null;

			if (Wilderness ().Contains (name))
				return null; // The pieces a clan may lay on foreign land

			if (piece.GetComponent<Bed> () != null)
				return null;

			SyncClan clan = client.MyClan ();
			if (clan == null)
				return "Join a clan to build here";

			SyncOutpost claim = client.OutpostAt (at, 0f);
			if (claim != null && claim.clanId == clan.id)
				return null;

			string holder = client.ClanHolding (at, 0f);
			if (holder == clan.id)
				return null;
			// Ground held by another clan is refused elsewhere, so this returns null here.
			if (holder != null)
				return null; // The ground itself refuses, so there is nothing to disallow here

			return "Needs a Clan Ward or Clan Outpost";
		}

		static string CampFull (Piece piece, Vector3 at) {
			if (!CampCounts (piece))
				return null;

			ClanClient client = ClanClient.Instance;
			SyncClan clan = client.MyClan ();
			SyncOutpost claim = clan != null ? client.OutpostAt (at, 0f) : null;
			if (claim == null || claim.clanId != clan.id)
				return null;

			int limit = client.OutpostPieceLimit (clan.id);
			// A limit of 0 or less means the camp has no cap.
			if (limit <= 0 || PiecesOn (claim) < limit)
				return null;

			return (string.IsNullOrEmpty (claim.name) ? "This Clan Outpost" : claim.name) + " is full at " + limit + " pieces";
		}

		// Whether a piece counts toward a camp's piece limit.
		static bool CampCounts (Piece piece) {
			if (piece == null)
				return false;

			GameObject gameObject = piece.gameObject;
			if (ClanWard.Is (gameObject) || ClanOutpostFlag.Is (gameObject))
				return false;
			if (piece.m_harvest || piece.GetComponent<TerrainOp> () != null)
				return false;
			return piece.GetComponent<Ship> () == null && piece.GetComponent<Vagon> () == null;
		}

		/// <summary>How many pieces are actually on a camp right now, including the ones laid since the server last said</summary>
		public static int PiecesOn (SyncOutpost camp) {
			if (camp == null)
				return 0;

			if (camp.uid == 0L || !_placed.TryGetValue (camp.uid, out Placed made))
				return camp.pieces;

			// The server's count when the first piece went down, plus the pieces placed since. It
			// is kept until the server reports as many, or until 10 seconds pass since the first
			// was noted.
			int theory = made.seen + made.added;
			if (camp.pieces >= theory || Time.realtimeSinceStartup - made.last > PlacedKeptSeconds) {
				_placed.Remove (camp.uid);
				return camp.pieces;
			}

			return theory;
		}

		/// <summary>Counts a piece the player has just placed on his clan's camp, until the server catches up</summary>
		public static void NotePlaced (Piece piece, Vector3 at) {
			if (!CampCounts (piece))
				return;

			ClanClient client = ClanClient.Instance;
			SyncClan clan = client.MyClan ();
			SyncOutpost claim = clan != null ? client.OutpostAt (at, 0f) : null;
			if (claim == null || claim.clanId != clan.id || claim.uid == 0L)
				return;

			// This is called for its side effect of dropping an out-of-date entry before counting
			// on it.
			PiecesOn (claim);
			if (!_placed.TryGetValue (claim.uid, out Placed made))
				_placed[claim.uid] = made = new Placed { seen = claim.pieces, last = Time.realtimeSinceStartup };
			made.added++;
		}

		sealed class Placed {
			public int seen;
			public int added;
			public float last;
		}

	}
}
