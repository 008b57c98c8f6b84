using System;
using System.Collections.Generic;
using System.Linq;
using ClanWars.Model;
using UnityEngine;

namespace ClanWars.Client
{
    // The state of the trade window. What is on view and the offer being composed.
    public static class TradeComposer
    {
        public static bool Open;
        public static string AllyTag;
        public static bool AllyListOpen;
        public static bool PostListOpen;
        public static bool AllyPostListOpen;

        static bool _hasSource;
        static bool _hasTarget;
        static long _srcUser;
        static uint _srcId;
        static long _dstUser;
        static uint _dstId;
        public static string CounterOfferId;         // set while composing a counter offer
        public const int Slots = 5;                  // an offer trades at most this many stacks per side
        public static bool PickingSend;              // the picker is choosing a send slot, otherwise a want slot

        // What each slot offers the other side, and what it wants in return. Null is an empty slot.
        public static readonly ItemStack[] SendSlots = new ItemStack[Slots];
        public static readonly ItemStack[] WantSlots = new ItemStack[Slots];
        public static int PickingSlot = -1;          // the slot awaiting a picked item, -1 when none is

        public static void Begin(string allyTag)
        {
            // Every opening starts from Reset, so no slots or watch state carry over from an
            // earlier trade.
            Reset();
            Open = true;
            AllyTag = allyTag;
            ChooseDefaultSource();
        }

        // Opening from a clan's own post uses that post as the source and opens the ally list.
        public static void BeginFromPost(long zdoUser, uint zdoId)
        {
            Reset();
            Open = true;
            AllyTag = null;
            AllyListOpen = true;
            UiTradePost post = Find(ClanClient.Instance.State.tradePosts, zdoUser, zdoId);
            // If the post is not found in the state, the first own post is used instead.
            if (post != null) { ChooseSource(post); return; }
            ChooseDefaultSource();
        }

        public static void BeginCounter(string offerId, string allyTag)
        {
            Reset();
            Open = true;
            AllyTag = allyTag;
            CounterOfferId = offerId;
            ChooseDefaultSource();
        }

        public static void Reset()
        {
            Open = false;
            AllyListOpen = false;
            PostListOpen = false;
            AllyPostListOpen = false;
            CounterOfferId = null;
            _hasSource = false;
            _hasTarget = false;
            PickingSlot = -1;
            for (int i = 0; i < Slots; i++) { SendSlots[i] = null; WantSlots[i] = null; }
            _sentAt = -1f;
            _offersBefore = null;
            _sentCounter = null;
            _sentAlly = null;
        }

        // True while the send is awaiting its result and its buttons are locked.
        public static bool Sending { get { return _sentAt >= 0f && Time.realtimeSinceStartup - _sentAt < HoldSeconds; } }

        // The send is being watched. Arrival is confirmed a moment later by the offer list,
        // and a counter is confirmed by its countered flag, so the timer is only a fallback.
        static float _sentAt = -1f;
        const float WatchSeconds = 30f;
        const float HoldSeconds = 3f;

        // What arrival is measured against. A counter closes the old offer rather than adding one,
        // so it is seen through that offer's countered flag. A new offer is seen as a fresh id.
        static HashSet<string> _offersBefore;        // the offer ids already on the table
        static string _sentAlly;
        static string _sentCounter;

        public static void Sent()
        {
            _sentAt = Time.realtimeSinceStartup;
            // The ally and counter id are copied now, so changing the window after sending does
            // not alter what is watched for.
            _sentAlly = AllyTag;
            _sentCounter = CounterOfferId;
            // The ids on the table before sending, so an offer already there is never taken as the
            // one just sent.
            _offersBefore = new HashSet<string>(ClanClient.Instance.State.offers.Select(o => o.id));
        }

        static bool Arrived(ClanStateView state)
        {
            // Arrival is only looked for while a send is being watched. A null offer list counts
            // as not yet arrived.
            if (_sentAt < 0f || state.offers == null) return false;
            // Past the watch window the watch is dropped, so a late offer is no longer taken as
            // this send's arrival.
            if (Time.realtimeSinceStartup - _sentAt > WatchSeconds) { _sentAt = -1f; return false; }
            // A counter is recognised by the old offer's countered flag, because no new id appears
            // on the table.
            if (!string.IsNullOrEmpty(_sentCounter))
                return state.offers.Any(o => o != null && o.id == _sentCounter && o.countered);
            // A new offer must be outgoing, to the ally it was sent to, and absent from the
            // snapshot taken in Sent.
            return state.offers.Any(o => o != null && !o.incoming
                && o.otherTag == _sentAlly && (_offersBefore == null || !_offersBefore.Contains(o.id)));
        }

        static void ChooseDefaultSource()
        {
            List<UiTradePost> posts = ClanClient.Instance.State.tradePosts;
            // With no own posts, no source is chosen and sending has no post to trade from.
            if (posts.Count > 0) ChooseSource(posts[0]);
        }

        public static void ChooseSource(UiTradePost post)
        {
            if (post == null) return;
            // Send slots are cleared only when the source post really changes. Picking the same
            // post again keeps the offer.
            bool changed = !_hasSource || _srcUser != post.zdoUser || _srcId != post.zdoId;
            _hasSource = true; _srcUser = post.zdoUser; _srcId = post.zdoId;
            // The sent items came from the old post's contents, so they would no longer match what
            // the new post holds.
            if (changed) { ClearSend(); PickingSlot = -1; }
        }

        public static void ChooseAlly(string tag)
        {
            AllyListOpen = false;
            if (tag == AllyTag) return;
            AllyTag = tag;
            _hasTarget = false;
            AllyPostListOpen = false;
            ClearWant();
            // A pending pick for a send slot survives a change of ally, because only the want side
            // depends on the ally.
            if (!PickingSend) PickingSlot = -1;
        }

        public static void ChooseAllyPost(UiTradePost post)
        {
            if (post == null) return;
            // As with the source, reselecting the same ally post keeps the want slots.
            bool changed = !_hasTarget || _dstUser != post.zdoUser || _dstId != post.zdoId;
            _hasTarget = true; _dstUser = post.zdoUser; _dstId = post.zdoId;
            if (changed) { ClearWant(); if (!PickingSend) PickingSlot = -1; }
        }

        // True while the sent offer has not yet arrived and both posts the composer trades from
        // and to are still in the state, which catches a destructible post being hit while the window is open.
        public static bool StillValid(ClanStateView state, out string destroyed)
        {
            destroyed = null;
            if (!Open || state == null) return true;
            // An arrived offer makes the state invalid, which is how a completed send closes the
            // window.
            if (Arrived(state)) return false;
            if (_hasSource)
            {
                UiTradePost src = Find(state.tradePosts, _srcUser, _srcId);
                // A post that has left the state closes the trade without a message. Only a post
                // flagged missing names the destruction.
                if (src == null) return false;
                if (src.missing) { destroyed = "Your trade post " + NameOf(src) + " was destroyed. The trade was closed."; return false; }
            }
            // A counter answers a trade against the post that trade used, so the ally's post is not checked.
            if (_hasTarget && !IsCounter)
            {
                // The ally's post is looked up only among the current ally's posts, so after the
                // ally changes, an old target no longer matches.
                UiTradePost dst = Find(state.allyPosts.Where(p => p.ownerTag == AllyTag), _dstUser, _dstId);
                if (dst == null) return false;
                if (dst.missing) { destroyed = ClanClient.Instance.DecoratedTag(AllyTag) + "'s trade post " + NameOf(dst) + " was destroyed. The trade was closed."; return false; }
            }
            return true;
        }

        static UiTradePost Find(IEnumerable<UiTradePost> posts, long user, uint id)
        {
            return posts.FirstOrDefault(p => p.zdoUser == user && p.zdoId == id);
        }

        static string NameOf(UiTradePost p)
        {
            // A nameless post is shown by its x and z coordinates instead.
            return string.IsNullOrEmpty(p.name) ? p.x + ", " + p.z : p.name;
        }

        public static bool IsCounter { get { return !string.IsNullOrEmpty(CounterOfferId); } }

        public static ItemStack[] SlotsFor(bool send) { return send ? SendSlots : WantSlots; }

        // Fills a slot with one of an item, an item appears once on each side.
        public static void FillSlot(bool send, int index, string prefab)
        {
            // Indices outside 0 to Slots-1 are ignored rather than thrown on.
            if (index < 0 || index >= Slots) return;
            ItemStack[] slots = SlotsFor(send);
            // A prefab already in another slot on the same side, ignoring case, leaves the slot
            // untouched and the picker open.
            for (int i = 0; i < Slots; i++)
                if (i != index && slots[i] != null && string.Equals(slots[i].prefab, prefab, StringComparison.OrdinalIgnoreCase)) return;
            // A new stack starts at an amount of one. Adjust then raises it toward what is
            // available.
            slots[index] = new ItemStack(prefab, 1);
            PickingSlot = -1;
        }

        // The prefabs already taken on a side, so one item cannot take two slots.
        public static HashSet<string> TakenPrefabs(bool send, int exceptIndex)
        {
            HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ItemStack[] slots = SlotsFor(send);
            for (int i = 0; i < Slots; i++)
                if (i != exceptIndex && slots[i] != null) taken.Add(slots[i].prefab);
            return taken;
        }

        public static void ClearSlot(bool send, int index)
        {
            if (index < 0 || index >= Slots) return;
            SlotsFor(send)[index] = null;
        }

        public static void Adjust(bool send, int index, int delta, int available)
        {
            // Unlike ClearSlot, the index is not range checked here.
            ItemStack stack = SlotsFor(send)[index];
            if (stack == null) return;
            // Both limits are floored at 1, so the top is always at least 1. For example, with 7
            // available and a rule max of 50 the top is 7. With 0 available it is 1, so a stack
            // never reaches zero through Adjust.
            int top = Mathf.Min(Mathf.Max(1, available), Mathf.Max(1, ClanClient.Instance.Rules.maxAmountPerStack));
            stack.amount = Mathf.Clamp(stack.amount + delta, 1, top);
        }

        public static void ClearSend() { for (int i = 0; i < Slots; i++) SendSlots[i] = null; }
        public static void ClearWant() { for (int i = 0; i < Slots; i++) WantSlots[i] = null; }

        public static bool AnySend { get { return SendSlots.Any(s => s != null && s.amount > 0); } }
        public static bool AnyWant { get { return WantSlots.Any(s => s != null && s.amount > 0); } }

        public static string SendSpec() { return Spec(SendSlots); }
        public static string WantSpec() { return Spec(WantSlots); }

        // Builds the server’s item spec text, “prefab:amount,...”, from the filled slots.
        static string Spec(ItemStack[] slots)
        {
            // Empty slots and zero amounts are skipped. For example, slots holding Wood 10, empty,
            // and Stone 3 give "Wood:10,Stone:3". With nothing filled the result is an empty
            // string.
            return string.Join(",", slots.Where(s => s != null && s.amount > 0)
                       .Select(s => s.prefab + ":" + s.amount).ToArray());
        }

        // How much of an item a side has to spend, its stock or what the own post holds.
        public static int AvailableOf(bool send, string prefab)
        {
            // The send side reads the own post's contents, and the want side reads the ally post's
            // stock. With no post chosen either side yields 0.
            ItemStack have = (send ? (MyPost() != null ? MyPost().contents : new List<ItemStack>()) : AllyStock())
                .FirstOrDefault(i => string.Equals(i.prefab, prefab, StringComparison.OrdinalIgnoreCase));
            return have == null ? 0 : have.amount;
        }

        public static UiTradePost MyPost()
        {
            if (!_hasSource) return null;
            return Find(ClanClient.Instance.State.tradePosts, _srcUser, _srcId);
        }

        public static List<UiTradePost> AllyPosts()
        {
            // Ally posts are ordered by name, with nameless ones first, which gives the ally post
            // list a stable order.
            return ClanClient.Instance.State.allyPosts.Where(p => p.ownerTag == AllyTag).OrderBy(p => p.name ?? "").ToList();
        }

        public static UiTradePost AllyPost()
        {
            if (!_hasTarget || string.IsNullOrEmpty(AllyTag)) return null;
            return Find(AllyPosts(), _dstUser, _dstId);
        }

        public static List<ItemStack> AllyStock()
        {
            UiTradePost post = AllyPost();
            if (post == null) return new List<ItemStack>();
            return post.contents.OrderBy(p => p.prefab).ToList();
        }

        public static List<string> TradableAllies()
        {
            return ClanClient.Instance.State.routes.Select(r => r.tag).OrderBy(t => t).ToList();
        }
    }
}
