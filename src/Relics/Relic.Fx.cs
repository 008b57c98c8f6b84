using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

/**
 * Graphics helpers for the relic system.
 *
 * Everything is built without asset bundles: sprite-shader materials, particle systems and small procedural textures
 * (soft puff, line streak, ring and scorch mark) generated once and shared.
 */
namespace ClanWars.Relics
{
    /** Shared textures and materials; released by Shutdown. */
    public static class RelicFx
    {
        /// <summary>
        /// Every material built by Mat carries this name prefix, which is how DestroyOwnedMaterials
        /// tells its own materials from the game's.
        /// </summary>
        private const string OwnedMaterialPrefix = "ClanWars_RelicFx_";

        private static Shader _shader;
        private static Texture2D _soft, _line, _ring, _scorch;

        /** False when running without a graphics device, e.g. on a dedicated server. */
        public static bool HasGraphics => UnityEngine.SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

        /** Shared with the concussion effect. */
        public static Shader SpriteShader => _shader ? _shader : (_shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default"));

        /** Billboard material: alpha map from the texture, colour as tint. */
        public static Material Mat(Texture2D tex, Color c)
        {
            if (!SpriteShader) return null;
            // Each call creates a new material, so the caller owns it and must release it, here
            // through DestroyOwnedMaterials on the renderer's root.
            Material m = new Material(SpriteShader) { color = c, name = OwnedMaterialPrefix + (tex ? tex.name : "Plain") };
            if (tex) m.mainTexture = tex;
            return m;
        }

        /** Destroys the materials created by Mat that are used by renderers below the given root. */
        internal static void DestroyOwnedMaterials(GameObject root)
        {
            if (!root) return;
            HashSet<Material> owned = new HashSet<Material>();
            // Inactive children are included so materials on disabled effects are released as
            // well.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in renderer.sharedMaterials)
                    if (material && material.name.StartsWith(OwnedMaterialPrefix, StringComparison.Ordinal)) owned.Add(material);
            }
            // Enumerate Renderer.sharedMaterials rather than materials: sharedMaterials does not instantiate/copy material
            // arrays.
            foreach (Material material in owned) Object.Destroy(material);
        }

        /** Billboard quad with its collider removed. */
        public static GameObject Quad(Transform parent, string name, Texture2D tex, Color c)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Quad);
            g.name = name;
            // DestroyImmediate rather than Destroy, so the collider is gone before this frame's
            // physics can touch it.
            Object.DestroyImmediate(g.GetComponent<Collider>());
            g.transform.SetParent(parent, false);
            Renderer r = g.GetComponent<Renderer>();
            r.sharedMaterial = Mat(tex, c);
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return g;
        }

        /** A particle system using the given texture, unlooped, in world space. */
        public static ParticleSystem Particles(Transform parent, string name, int max, Texture2D tex)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            ParticleSystem ps = g.AddComponent<ParticleSystem>();
            // The component may start playing as soon as it is added; stopping and clearing here
            // leaves it idle until a caller configures it and calls Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.loop = false;
            m.playOnAwake = false;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.maxParticles = max;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0f;
            ParticleSystemRenderer r = g.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = Mat(tex, Color.white);
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        /** Alpha fade in and back out across a particle's life. */
        public static void FadeOverLife(ParticleSystem ps, Color from, Color to, float peakAt = 0.15f)
        {
            ParticleSystem.ColorOverLifetimeModule c = ps.colorOverLifetime;
            c.enabled = true;
            Gradient g = new Gradient();
            // Alpha rises from 0 to 1 at peakAt and falls back to 0 at the end of life, so
            // particles neither pop in nor pop out.
            g.SetKeys(
                new[] { new GradientColorKey(from, 0f), new GradientColorKey(to, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, peakAt), new GradientAlphaKey(0f, 1f) });
            c.color = new ParticleSystem.MinMaxGradient(g);
        }

        private const int SoftRes = 64;
        private const int LineRes = 32;
        private const int RingRes = 128;
        private const int ScorchRes = 256;

        /// <summary>Soft round puff used by the particle effects.</summary>
        public static Texture2D Soft() => _soft ? _soft : (_soft = Make(SoftRes, SoftRes, (u, v) =>
        {
            // d is the distance from the texel to the centre, scaled so the edge of the inscribed
            // circle is 1; corners clamp to 1 and stay fully transparent.
            float d = Mathf.Clamp01((new Vector2(u - 0.5f, v - 0.5f)).magnitude * 2f);
            float a = 1f - d;
            // Squaring the falloff gives a softer edge; halfway out, a = 0.5 and the alpha is
            // 0.25.
            return new Color(1f, 1f, 1f, a * a);
        }));

        /// <summary>Narrow vertical streak for the beam.</summary>
        public static Texture2D Line() => _line ? _line : (_line = Make(8, LineRes, (u, v) =>
        {
            // Bright through the middle, softened at the ends
            float a = Mathf.Clamp01(1f - Mathf.Abs(v * 2f - 1f));
            return new Color(1f, 1f, 1f, Mathf.Pow(a, 1.5f));
        }));

        /// <summary>White ring for the shockwave and the impact discs.  Built once.</summary>
        public static Texture2D Ring() => _ring ? _ring : (_ring = Make(RingRes, RingRes, (u, v) =>
        {
            // With width 0.06, the Gaussian peaks at d = 0.86 and drops to about 1/e at 0.80 and
            // 0.92.
            float d = new Vector2(u - 0.5f, v - 0.5f).magnitude * 2f; // 0 at centre, 1 at edge
            // Ring body near the edge, plus a faint filled centre so nothing reads as a hole
            float ring = Mathf.Exp(-Mathf.Pow((d - 0.86f) / 0.06f, 2f));
            // The faint fill ramps up to 0.18 toward the ring, so the centre stays slightly
            // opaque.
            float fill = d < 0.86f ? 0.18f * Mathf.SmoothStep(0.2f, 0.86f, d) : 0f;
            return new Color(1f, 1f, 1f, Mathf.Clamp01(ring + fill));
        }));

        /// <summary>Burn mark for the impact: dark charred ground with a ragged edge and scattered ember spots.</summary>
        public static Texture2D Scorch() => _scorch ? _scorch : (_scorch = Make(ScorchRes, ScorchRes, (u, v) =>
        {
            float x = u * 2f - 1f, y = v * 2f - 1f;
            float dist = Mathf.Sqrt(x * x + y * y);
            float angle = Mathf.Atan2(y, x);
            // Noisy edge radius; inside it the ground is charred, ember spots reach a little past it.
            float edge = 0.62f + 0.2f * Fbm(Mathf.Cos(angle) * 2.2f + 5f, Mathf.Sin(angle) * 2.2f + 5f, 3);
            float char_ = Fbm(u * 7f, v * 7f, 11), embers = Fbm(u * 22f, v * 22f, 29), warm = Fbm(u * 14f, v * 14f, 41);
            // The alpha ramps from 0 at the edge to full 0.2 units inside it, and the charring
            // noise scales it between 0.62 and 0.95.
            float ground = Mathf.Clamp01((edge - dist) / 0.2f) * (0.62f + 0.33f * char_);
            // Ember spots appear only where the noise exceeds 0.66 and within 0.15 beyond the
            // edge, fading toward that outer limit.
            float spot = dist < edge + 0.15f && embers > 0.66f ? (embers - 0.66f) * 3f * Mathf.Clamp01((edge + 0.15f - dist) / 0.15f) * 0.7f : 0f;
            float t = Mathf.Clamp01(dist / edge * 0.9f + (char_ - 0.5f) * 0.35f);
            Color cold = new Color(0.04f, 0.035f, 0.03f), hot = new Color(0.19f, 0.13f, 0.08f);
            Color col = Color.Lerp(cold, hot, t * t);
            if (warm > 0.72f && dist < edge * 0.7f) col = Color.Lerp(col, new Color(0.32f, 0.3f, 0.28f), 0.5f);
            col.a = Mathf.Clamp01(Mathf.Max(ground, spot));
            return col;
        }));

        private static Texture2D Make(int w, int h, Func<float, float, Color> f)
        {
            // HideAndDontSave keeps these textures through scene loads, so only Shutdown releases
            // them.
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            Color32[] px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = f((x + 0.5f) / w, (y + 0.5f) / h);
            t.SetPixels32(px);
            t.Apply(false, false);
            return t;
        }

        /// <summary>
        /// This must also clear the cached fields, because a destroyed texture only compares false;
        /// nulling them lets the getters rebuild cleanly after a restart.
        /// </summary>
        internal static void Shutdown()
        {
            if (_soft) Object.Destroy(_soft);
            if (_line) Object.Destroy(_line);
            if (_ring) Object.Destroy(_ring);
            if (_scorch) Object.Destroy(_scorch);
            _scorch = null;
            _ring = null;
            _line = null;
            _soft = null;
            // The shader is looked up again on the next access and is never destroyed.
            _shader = null;
        }

		private static float Hash(int x, int y, int seed)
		{
			// Integer overflow is intended here; unchecked keeps the multiplications wrapping.
			unchecked
			{
				int h = x * 374761393 + y * 668265263 + seed * 144269;
				h = (h ^ (h >> 13)) * 1274126177; h = h ^ (h >> 16);
				// The low 16 bits map to [0,1].
				return (h & 0xFFFF) / (float)0xFFFF;
			}
		}
		private static float Noise(float x, float y, int seed)
		{
			int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
			float fx = x - ix, fy = y - iy;
			// Cubic smoothstep between lattice points.
			float ux = fx * fx * (3f - 2f * fx), uy = fy * fy * (3f - 2f * fy);
			float a = Hash(ix, iy, seed), b = Hash(ix + 1, iy, seed), c = Hash(ix, iy + 1, seed), d = Hash(ix + 1, iy + 1, seed);
			return Mathf.Lerp(Mathf.Lerp(a, b, ux), Mathf.Lerp(c, d, ux), uy);
		}
		private static float Fbm(float x, float y, int seed)
		{
			float sum = 0f, amp = 0.5f, fr = 1f;
			for (int i = 0; i < 4; i++)
			{
				sum += amp * Noise(x * fr, y * fr, seed + i * 17);
				fr *= 2.03f; amp *= 0.5f;
			}
			// The four octave amplitudes add up to 0.5+0.25+0.125+0.0625 = 0.9375, so dividing by
			// that maps the sum back to [0,1].
			return sum / 0.9375f; // normalise ~to [0,1]
		}
	}

	/** Ground effects of a relic impact: crater shaping, a scorch mark over the terrain and lingering smoke and embers,
	 *  timed from the landing time stored in the ZDO. */
	public class RelicImpact : MonoBehaviour
	{
        private const float DecalSize = 26f;
        private const int DecalGrid = 32;
        /// <summary>
        /// The number of seconds after landing during which smoke and embers keep emitting.
        /// </summary>
        private const float Linger = 150f;

		private ZNetView _nview;
		private long _landsAt;
		private bool _landed;
		/// <summary>
		/// This starts far in the past, so UpdateLinger reports zero emission if it ever runs
		/// before a landing.
		/// </summary>
		private float _impactTime = -1e6f;
        private float _nextDig, _nextDecal, _nextHide, _hideUntil, _nextFx;
        private int _decalPasses;
		private GameObject _decal;
		private Mesh _mesh;
		private UnityEngine.Material _decalMat;
		private ParticleSystem _smoke, _embers;

		private void Awake() { _nview = GetComponent<ZNetView>(); }
		/// <summary>
		/// A stored value of 0 means there is no landing time, and the object counts as landed
		/// straight away.
		/// </summary>
		private void Start() { if (_nview != null && _nview.IsValid()) _landsAt = _nview.GetZDO().GetLong(RelicItems.ZLand, 0); }

		private void Update()
		{
			if (_nview == null || !_nview.IsValid()) return;
			float now = Time.time;

			// When there is no landing time, secondsAgo is MaxValue, which skips the lingering
			// effects and places the impact time 1e6 s in the past.
			if (!_landed) { long world = RelicCrater.WorldMs(); if (_landsAt > 0 && world < _landsAt) return; _landed = true; OnLanded(_landsAt > 0 ? (world - _landsAt) / 1000f : float.MaxValue); }

			ZDO zdo = _nview.GetZDO();
            // Only the owner digs, and the shared ZShaped flag makes sure the terrain is shaped at
            // most once across clients.
            if (_nview.IsOwner() && !zdo.GetBool(RelicCrater.ZShaped) && now >= _nextDig)
            {
                _nextDig = now + 2f;
                // If digging fails, leave the flag unset and retry later.
                if (RelicCrater.Dig(transform.position)) { zdo.Set(RelicCrater.ZShaped, true); _decalPasses = Mathf.Min(_decalPasses, 4); _nextDecal = now + 1f; }
            }
            // For 30 s after landing, keep hiding what was struck until the ZDO marks it done.
            if (now < _hideUntil && now >= _nextHide)
            {
                _nextHide = now + 1.5f;
                // Once the ZStruck flag is set, setting _hideUntil to 0 ends the hiding window
                // early.
                if (zdo.GetBool(RelicCrater.ZStruck)) _hideUntil = 0f; else RelicCrater.HideStruck(transform.position);
            }

            // Everything below this point is visual, so a headless server stops here.
            if (!RelicFx.HasGraphics || !RelicFx.SpriteShader) return;
            if (_decalPasses < 8 && now >= _nextDecal)
            {
                if (LayDecal()) _decalPasses++;
                // Redraws are spaced further apart each time, with gaps of 2 s, 3.5 s, 5 s and so
                // on, up to 8 successful passes.
                _nextDecal = now + 2f + _decalPasses * 1.5f;
            }
            if (now >= _nextFx) { _nextFx = now + 1f; UpdateLinger(); }
        }

		private void OnLanded(float secondsAgo)
		{
            _hideUntil = Time.time + 30f; _nextHide = Time.time;
			if (!RelicFx.HasGraphics || !RelicFx.SpriteShader) return;
			// The impact time is set back by the time already elapsed, so a client that arrives
			// late sees emission already partly faded; the Min keeps MaxValue from being used.
			_impactTime = Time.time - Mathf.Min(secondsAgo, 1e6f);
			if (secondsAgo < Linger) BuildLinger();
		}

		/** Drapes the scorch mesh over the terrain around the impact; false while the ground there is not loaded. */
		private bool LayDecal()
		{
			Vector3 p = transform.position;
			if (!Heightmap.GetHeight(p, out _)) return false;
			if (_decal == null)
			{
				_decal = new GameObject("Scorch");
				_decal.transform.SetParent(transform, false);
				// A rotation derived from the position gives each mark its own orientation, the
				// same on every client.
				_decal.transform.localRotation = Quaternion.Euler(0f, Mathf.Abs(p.x * 7.13f + p.z * 3.71f) % 360f, 0f);
				_mesh = new Mesh { name = "Scorch" };
				_decal.AddComponent<MeshFilter>().sharedMesh = _mesh;
				MeshRenderer mr = _decal.AddComponent<MeshRenderer>();
				_decalMat = RelicFx.Mat(RelicFx.Scorch(), Color.white);
				mr.sharedMaterial = _decalMat;
				mr.shadowCastingMode = ShadowCastingMode.Off;
				mr.receiveShadows = false;
			}
			// Grid whose vertices sit just above the sampled terrain height, so the mark follows slopes.
			Vector3[] verts = new Vector3[(DecalGrid + 1) * (DecalGrid + 1)];
			Vector2[] uvs = new Vector2[verts.Length];
			int[] tris = new int[DecalGrid * DecalGrid * 6];
			Transform owner = _decal.transform;
			for (int z = 0; z <= DecalGrid; z++)
				for (int x = 0; x <= DecalGrid; x++)
				{
					float u = x / (float)DecalGrid, v = z / (float)DecalGrid;
					Vector3 local = new Vector3((u - 0.5f) * DecalSize, 0, (v - 0.5f) * DecalSize);
					// Vertices over unloaded ground fall back to the impact height.
					float h; float terrainY = Heightmap.GetHeight(owner.TransformPoint(local), out h) ? h : p.y;
					// The 0.06 lift keeps the mark above the terrain so it does not z-fight with
					// the ground.
					local.y = terrainY - p.y + 0.06f;
					verts[z * (DecalGrid + 1) + x] = local;
					uvs[z * (DecalGrid + 1) + x] = new Vector2(u, v);
				}
			int t = 0;
			for (int z = 0; z < DecalGrid; z++)
				for (int x = 0; x < DecalGrid; x++)
				{
					int v = z * (DecalGrid + 1) + x;
					// Two triangles make each grid cell; the winding makes them face upward.
					tris[t++] = v; tris[t++] = v + DecalGrid + 1; tris[t++] = v + 1;
					tris[t++] = v + 1; tris[t++] = v + DecalGrid + 1; tris[t++] = v + DecalGrid + 2;
				}
			// Clear comes first so the new triangles are never checked against the previous vertex
			// array.
			_mesh.Clear();
			_mesh.vertices = verts;
			_mesh.uv = uvs;
			_mesh.triangles = tris;
			_mesh.RecalculateBounds();
			return true;
		}

		private void BuildLinger()
		{
			_smoke = RelicFx.Particles(transform, "Smoke", 140, RelicFx.Soft());
			// Particle systems emit along local +Z, so rotating by -90° about X makes them emit
			// upward.
			_smoke.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
			ParticleSystem.MainModule m = _smoke.main;
			m.loop = true;
			m.startLifetime = new ParticleSystem.MinMaxCurve(6f, 10f);
			m.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 3f);
			m.startSize = new ParticleSystem.MinMaxCurve(4f, 9f);
			m.startColor = new Color(0.22f, 0.20f, 0.19f, 0.55f);
			ParticleSystem.ShapeModule sh = _smoke.shape;
			sh.shapeType = ParticleSystemShapeType.Cone;
			sh.angle = 12f;
			sh.radius = 4f;
			RelicFx.FadeOverLife(_smoke, Color.white, new Color(0.7f, 0.7f, 0.7f), 0.2f);
			_smoke.Play();

			// Embers spread over the crater, slower and smaller than the smoke
			_embers = RelicFx.Particles(transform, "Embers", 160, RelicFx.Soft());
			_embers.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
			m = _embers.main;
			m.loop = true;
			m.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
			m.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
			m.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.22f);
			m.startColor = new Color(1f, 0.5f, 0.15f);
			sh = _embers.shape;
			sh.shapeType = ParticleSystemShapeType.Circle;
			sh.radius = 7f;
			RelicFx.FadeOverLife(_embers, Color.white, new Color(0.8f, 0.2f, 0.05f), 0.1f);
			_embers.Play();
			// This sets the starting rates right away, before the once-a-second updates begin.
			UpdateLinger();
		}

		/** Emission fades linearly over the linger time since impact; afterwards both systems stop emitting. */
		private void UpdateLinger()
		{
			if (_smoke == null && _embers == null) return;
			// frac falls from 1 to 0 over Linger seconds; for example, 75 s after impact the smoke
			// emits 2.5 per second.
			float frac = 1f - Mathf.Clamp01((Time.time - _impactTime) / Linger);
			if (_smoke != null) { ParticleSystem.EmissionModule em = _smoke.emission; em.rateOverTime = 5f * frac; }
			if (_embers != null) { ParticleSystem.EmissionModule em = _embers.emission; em.rateOverTime = 18f * frac; }
			if (frac <= 0f)
			{
				if (_smoke != null) _smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
				if (_embers != null) _embers.Stop(true, ParticleSystemStopBehavior.StopEmitting);
				// Existing particles finish their life, and dropping the references ends further
				// updates.
				_smoke = _embers = null;
			}
		}

		private void OnDestroy()
		{
			// Release the materials created for this hierarchy, then the decal mesh.
			RelicFx.DestroyOwnedMaterials(gameObject);
			_decalMat = null;
			if (_mesh != null) Destroy(_mesh);
		}
	}

}
