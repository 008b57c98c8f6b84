using UnityEngine;

namespace ClanWars.Relics
{
    /// <summary>
    /// A meteor falling onto a target, timed to land at a given world time.
    /// </summary>
    public static class RelicMeteor
    {
        public static void Play(string key, Vector3 target, long landsAtMs)
        {
            // nothing without graphics, or when it would land within 0.2 s;
            // the lead is capped at 4.5 s
            if (!RelicFx.HasGraphics || RelicFx.SpriteShader == null) return;
            // The lead is world time left until landing in seconds; 2500 ms ahead gives a 2.5 s
            // fall.
            float lead = (landsAtMs - RelicCrater.WorldMs()) / 1000f;
            if (lead <= 0.2f) return;
            var go = new GameObject("OdinMeteor_" + key);
            go.AddComponent<Meteor>().Begin(target, Mathf.Min(lead, 4.5f));
        }
    }
}
