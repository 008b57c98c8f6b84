using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Util
{
    /// <summary>
    /// Small game shims shared by client and server code.
    /// </summary>
    public static class Compat
    {
        private static readonly Dictionary<Type, FieldInfo> NViewFields = new Dictionary<Type, FieldInfo>();

        /// <summary>True on a dedicated server, a listen host and in single-player.</summary>
        public static bool IsServer()
        {
            return ZNet.instance != null && ZNet.instance.IsServer();
        }

        /// <summary>The name of the running world; empty before a world is up.</summary>
        public static string WorldName()
        {
            return ZNet.instance != null ? ZNet.instance.GetWorldName() ?? "" : "";
        }

        /// <summary>The player's id, 0 for no player.</summary>
        public static long GetPlayerId(Player player)
        {
            return player != null ? player.GetPlayerID() : 0L;
        }

        /// <summary>
        /// The component's private <c>m_nview</c>, or the ZNetView on its object when the type has none.
        /// </summary>
        public static ZNetView GetNView(Component component)
        {
            if (component == null) return null;
            var type = component.GetType();
            FieldInfo field;
            lock (NViewFields)
            {
                if (!NViewFields.TryGetValue(type, out field))
                    NViewFields[type] = field = AccessTools.Field(type, "m_nview");
            }
            var view = field != null ? field.GetValue(component) as ZNetView : null;
            return view != null ? view : component.GetComponent<ZNetView>();
        }

        /// <summary>The vector on the ground plane (y = 0).</summary>
        public static Vector3 Flat(this Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        /// <summary>One line in the middle of the screen.</summary>
        public static void ShowCenterMessage(string text)
        {
            ClanWars.Client.ClanCenterNotice.Show(text);
        }
    }
}
