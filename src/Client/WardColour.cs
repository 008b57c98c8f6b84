using System;
using ClanWars.Model;
using ClanWars.Util;
using UnityEngine;
namespace ClanWars.Client
{
    /// <summary>
    /// Repaints a Clan Ward in the colour of the clan that owns the claim
    /// or outpost it stands on, using a material property block, and puts
    /// the material's own colour back when it is not owned or colours are
    /// switched off.
    /// </summary>
    public class WardColour : MonoBehaviour
    {
        /// <summary>
        /// How often the ward's position is checked against the client's
        /// record.
        /// </summary>
        private const float CheckSeconds = 1f;
        /// <summary>
        /// How close a ward has to sit to a claim or outpost to be judged
        /// to be that one.
        /// </summary>
        private const float SameSpot = 2f;

        /// <summary>
        /// Shared by every ward; each renderer slot reads and writes it in
        /// turn.
        /// </summary>
        private static MaterialPropertyBlock _block;
        /// <summary>Time left until <see cref="Update"/> looks again.</summary>
        private float _due;
        /// <summary>What was last painted, so nothing is set every frame.</summary>
        private int _shown = -1;

        /// <summary>
        /// How strongly the clan colour is applied, clamped between 0.05
        /// and 1.
        /// </summary>
        public float Strength = 1f;

        private void OnEnable()
        {
            // Look again at once on enable.
            _due = 0f;
            // -1 matches no colour id, so the first check after enabling always paints.
            _shown = -1;
        }

        private void Update()
        {
            _due -= Time.deltaTime;
            if (_due > 0f) return;
            _due = CheckSeconds;
            // The check runs at most once per CheckSeconds, since it walks every claim and
            // outpost.
            int colour = OwningColour();
            if (colour == _shown) return;

            _shown = colour;
            // Colour ids are 1-based; 0 and any non-colour id restore the material's own colour.
            Paint(ClanColours.IsColour(colour)
                ? ClanColours.All[colour - 1].Colour
                : (Color?)null);
        }

        /// <summary>
        /// The colour of the clan that owns what stands on this ward's
        /// spot (0 unless the synced state has a claim or an outpost that
        /// close, or colours on things are switched off).
        /// </summary>
        private int OwningColour()
        {
            var client = ClanClient.Instance;
            if (client == null || !client.ColoursOnThings) return 0;

            var at = transform.position;
            foreach (var claim in client.State.claims)
            {
                float dx = claim.x - at.x, dz = claim.z - at.z;
                // SameSpot squared, that is within 2 units in the horizontal plane only;
                // height is ignored. The first claim that matches wins, and claims are checked
                // before outposts.
                if (dx * dx + dz * dz <= SameSpot * SameSpot)
                    return client.ColourIdOfClan(claim.clanId);
            }
            foreach (var outpost in client.State.outposts)
            {
                float dx = outpost.x - at.x, dz = outpost.z - at.z;
                if (dx * dx + dz * dz <= SameSpot * SameSpot)
                    return client.ColourIdOfClan(outpost.clanId);
            }
            return 0;
        }

        private void Paint(Color? colour)
        {
            try
            {
                // One block is reused for every ward, which is fine because each slot reads it
                // fresh with GetPropertyBlock just before it is written.
                if (_block == null) _block = new MaterialPropertyBlock();
                foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers under a CircleProjector keep their own tint.
                    if (renderer.GetComponentInParent<CircleProjector>() != null) continue;

                    var shared = renderer.sharedMaterials;
                    if (shared == null) continue;
                    for (int slot = 0; slot < shared.Length; slot++)
                    {
                        var material = shared[slot];
                        if (material == null || !material.HasProperty("_Color")) continue;
                        // Reading the slot's existing block first keeps any other properties
                        // already set on it.
                        renderer.GetPropertyBlock(_block, slot);
                        var texture = material.HasProperty("_MainTex")
                            ? material.GetTexture("_MainTex")
                            : null;
                        bool emissive = material.HasProperty("_EmissionColor");
                        if (colour.HasValue)
                        {
                            // The main texture is drained of its own colour so
                            // the clan colour reads over it, and emission is
                            // switched off.
                            var dark = ClanStyle.Drain(texture, 1f, true);
                            if (dark != null) _block.SetTexture("_MainTex", dark);
                            // Strength never goes below 0.05, so the tint never scales all the way
                            // to black.
                            var hue = colour.Value * Mathf.Clamp(Strength, 0.05f, 1f);
                            // The material's alpha is kept so transparency is unchanged.
                            hue.a = material.GetColor("_Color").a;
                            _block.SetColor("_Color", hue);
                            if (emissive) _block.SetColor("_EmissionColor", Color.black);
                        }
                        else
                        {
                            // Put back what the material already is.
                            _block.SetColor("_Color", material.GetColor("_Color"));
                            if (texture != null) _block.SetTexture("_MainTex", texture);
                            if (emissive)
                                _block.SetColor("_EmissionColor", material.GetColor("_EmissionColor"));
                        }
                        renderer.SetPropertyBlock(_block, slot);
                    }
                }
            }
            catch (Exception ex)
            {
                // Keep the ward's own colour rather than fail every second.
                Log.Warn("A Clan Ward could not take its clan colour: " + ex.Message);
                // Disabling the component stops Update, so a failing ward logs only once.
                enabled = false;
            }
        }
    }
}
