/*
 * Each second this boat component works out the sail's clan colour: the owning clan's colour when
 * colours on things are on and the id is valid, else none. It repaints only when that colour, the
 * first sail renderer or the renderer count has changed since the last paint. Painting writes
 * per-slot values through one static MaterialPropertyBlock, so the shared materials themselves are
 * left as they are.
 */
using UnityEngine;
using ClanWars.Model;
using ClanWars.Server;
using ClanWars.Util;

namespace ClanWars.Client
{
    /// <summary>Tints a boat's sail with the owning clan's colour, checking once a second, and
    /// gives the sail back its own colour and texture when there is no clan colour to show.</summary>
    public class SailColour : MonoBehaviour
    {
        private const float CheckSeconds = 1f;
        private const float Strength = 0.9f;
        private static MaterialPropertyBlock _block;

        private Ship _ship;
        private float _due;
        /// <summary>
        /// -1 never equals a checked colour, which is always 0 or a valid id, so the first check
        /// after enabling always paints.
        /// </summary>
        private int _shown = -1;
        /// <summary>
        /// The first renderer and the count are kept so a rebuilt sail is repainted even when its
        /// colour has not changed.
        /// </summary>
        private Renderer _first;
        private int _count;

        private void Awake()
        {
            _ship = GetComponent<Ship>();
        }

        private void OnEnable()
        {
            _due = 0f;
            _shown = -1;    // recoloured on the next check
        }

        private void Update()
        {
            // Counts down by frame time; at zero a check runs and the timer resets, so checks come
            // about once a second.
            _due -= Time.deltaTime;
            if (_due > 0f) return;
            _due = CheckSeconds;

            var sail = _ship != null ? _ship.m_sailObject : null;
            if (sail == null) return;

            string clan = ClaimLock.ClanOf(_ship);
            int colour = clan != null && ClanClient.Instance.ColoursOnThings
                ? ClanClient.Instance.ColourIdOfClan(clan) : 0;
            // 0 means no clan colour; valid ids start at 1, hence colour - 1 when indexing
            // ClanColours.All.
            if (!ClanColours.IsColour(colour)) colour = 0;

            var renderers = sail.GetComponentsInChildren<Renderer>(true);
            var first = renderers.Length > 0 ? renderers[0] : null;
            if (colour == _shown && first == _first && renderers.Length == _count) return;
            _shown = colour;
            _first = first;
            _count = renderers.Length;

            Paint(renderers, ClanColours.IsColour(colour)
                ? (Color?)ClanColours.All[colour - 1].Colour : null);
        }

        private void Paint(Renderer[] renderers, Color? colour)
        {
            try
            {
                if (_block == null) _block = new MaterialPropertyBlock();
                foreach (var renderer in renderers)
                {
                    if (renderer == null || renderer is ParticleSystemRenderer || renderer is TrailRenderer) continue;
                    var materials = renderer.sharedMaterials;
                    if (materials == null) continue;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        var material = materials[i];
                        if (material == null || !material.HasProperty("_Color")) continue;
                        // The block is loaded with the slot's current values first, so properties
                        // it already holds are kept.
                        renderer.GetPropertyBlock(_block, i);
                        var texture = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
                        if (colour.HasValue)
                        {
                            var dyed = ClanStyle.Drain(texture, 1f, true);
                            if (dyed != null) _block.SetTexture("_MainTex", dyed);
                            // Multiplying scales alpha too, e.g. white becomes 0.9 in every
                            // channel, so alpha is then taken back from the material.
                            var c = colour.Value * Strength;
                            c.a = material.GetColor("_Color").a;
                            _block.SetColor("_Color", c);
                        }
                        else
                        {
                            _block.SetColor("_Color", material.GetColor("_Color"));
                            if (texture != null) _block.SetTexture("_MainTex", texture);
                        }
                        renderer.SetPropertyBlock(_block, i);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Warn("A boat's sail could not take its clan colour: " + ex.Message);
                // Disabling stops further checks; enabling again resets _shown and tries once
                // more.
                enabled = false;
            }
        }
    }
}
