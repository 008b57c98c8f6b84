// The host example's land helpers: the clan wards and outposts that stand in the server's ledger, as a player's
// clan window lists them (their ids are what ward_rename and outpost_rename take).
using System.Collections.Generic;
using System.Linq;
using ClanWars.Server;

namespace Host
{
    public sealed partial class Session
    {
        public List<string> Land()
        {
            var db = ClanServer.Instance.Db;
            string Tag(string clanId) => db.ById(clanId)?.tag ?? "?";
            return db.Store.claims.Select(c => $"ward {c.uid} [{Tag(c.clanId)}] '{c.name}' at {c.x:0},{c.z:0}")
                .Concat(db.Store.outposts.Select(o => $"outpost {o.uid} [{Tag(o.clanId)}] '{o.name}' at {o.x:0},{o.z:0}, {o.pieces} piece(s)"))
                .ToList();
        }
    }
}
