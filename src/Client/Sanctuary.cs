/*
 * Decides whether players near the spawn point are covered by a no-PvP zone and draws a dome over
 * that zone for the local player. Covers and Blocks measure horizontal distance from the centre,
 * and Refuse throttles a warning. Update runs each frame: it builds the dome when the player comes
 * near and drops it when they go far or the centre or radius changes. Raise places the dome's base
 * on the lowest ground, read through TryLowestGround's shared cache, and then picks one of three
 * looks. A GroundClamp on the root re-reads the ground until the whole footprint has loaded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ClanWars.Util;

namespace ClanWars.Client
{
    /// <summary>A patch of holy ground round the world spawn, where players may not hurt one another.</summary>
    public static class Sanctuary
    {
        /// <summary>
        /// Glossiness that Darken gives the borrowed field material.
        /// </summary>
        const float Polish = 0.7f;

        static readonly Color FallbackGlass = new Color(0.55f, 0.72f, 0.85f, 0.30f);
        static readonly Color DarkSteel = new Color(0.05f, 0.07f, 0.11f, 1f);
        static readonly Color GlowGold = new Color(1.0f, 0.93f, 0.76f);
        const float GlowReach   = 1.25f;
        const float GlowStrength = 1.1f;

        /// <summary>
        /// Building and dropping use different margins so a player near the edge does not cause a
        /// rebuild every frame. With radius 50, the dome appears under 200 m from the centre and
        /// goes only beyond 310 m.
        /// </summary>
        const float BuildWithin = 150f;
        const float DropBeyond  = 260f;
        /// <summary>
        /// Dome height as a multiple of the radius: radius 50 gives 80 m.
        /// </summary>
        const float HeightFactor = 1.6f;
        /// <summary>
        /// Refuse shows its message at most once in this many seconds of game time.
        /// </summary>
        const float WarnEverySeconds = 4f;
        /// <summary>
        /// How long a ground reading stays cached: 10 s once ready and complete, 3 s when ready but
        /// only partly loaded, 1 s when not ready.
        /// </summary>
        const float GroundReadyCacheSeconds = 10f;
        const float GroundRetrySeconds = 1f;
        const float GroundPartialRetrySeconds = 3f;

        /// <summary>
        /// Root of the spawn dome. It is null when no dome stands, and Update uses that to decide
        /// whether to build.
        /// </summary>
        static GameObject _dome;
        /// <summary>
        /// One inside-out copy of the field mesh, shared by every dome that Raise builds. Forget
        /// leaves it in place, and ReleaseSharedVisuals destroys it.
        /// </summary>
        static Mesh _inverted;
        /// <summary>
        /// The radius and centre the current dome was built for. Update compares them against the
        /// live values to detect a change.
        /// </summary>
        static float _builtRadius;
        static Vector3 _builtAt;
        /// <summary>
        /// Time.time of the last warning. Because it starts at 0, no warning appears in the first
        /// four seconds of game time.
        /// </summary>
        static float _warnedAt;
        /// <summary>The materials raised for the current dome.</summary>
        static readonly List<Material> _domeMaterials = new List<Material>();
        /// <summary>
        /// Cache of recent ground readings, capped at 32 entries, with the oldest dropped first.
        /// </summary>
        static readonly List<GroundReading> GroundReadings = new List<GroundReading>();

        /// <summary>A remembered reading of the lowest ground under one footprint.</summary>
        sealed class GroundReading
        {
            public float x;
            public float z;
            public float radius;
            public float value;
            /// <summary>
            /// Time.realtimeSinceStartup until which this reading may be returned without a fresh
            /// scan.
            /// </summary>
            public float until;
            /// <summary>
            /// Ready means the centre zone was loaded and at least one grid vertex and the boundary
            /// ring gave heights.
            /// </summary>
            public bool ready;
            /// <summary>
            /// Complete means every zone the footprint reaches was loaded when the reading was
            /// taken.
            /// </summary>
            public bool complete;
        }

        /// <summary>
        /// Destroys the materials created for the spawn dome. Forget and a failed Build both call
        /// it so copied materials do not outlive their dome.
        /// </summary>
        static void DropMaterials()
        {
            foreach (Material m in _domeMaterials)
                if (m != null) UnityEngine.Object.Destroy(m);
            _domeMaterials.Clear();
        }

        /// <summary>
        /// A negative configured radius becomes 0, and Covers and Update treat 0 as having no
        /// sanctuary.
        /// </summary>
        public static float Radius => Mathf.Max(0f, ClanClient.Instance.Rules.spawnSafeRadius);

        /// <summary>
        /// The centre of the spawn ground: the one the server sent, else the world's own spawn.
        /// </summary>
        public static bool Centre(out Vector3 centre)
        {
            // Y is left at 0 because every test here works on X and Z only.
            var rules = ClanClient.Instance.Rules;
            // A spawn point sent by the server takes precedence over the one read from the local
            // world.
            if (rules.spawnKnown) { centre = new Vector3(rules.spawnX, 0f, rules.spawnZ); return true; }

            if (ClanWard.WorldSpawn(out Vector3 at))
            {
                centre = new Vector3(at.x, 0f, at.z);
                return true;
            }
            // When neither source is known, callers treat the sanctuary as absent.
            centre = Vector3.zero;
            return false;
        }

        /// <summary>Standing in holy ground: swings between two players are turned away, in PvP on or off.</summary>
        public static bool Covers(Character c)
        {
            float radius = Radius;
            if (radius <= 0f || c == null) return false;
            if (!Centre(out Vector3 centre)) return false;
            Vector3 at = c.transform.position;
            float dx = at.x - centre.x, dz = at.z - centre.z;
            // Compares squared distances, so no square root is needed, and a point exactly on the
            // rim is outside. With radius 30 and an offset of (18, 24), the result is 324 + 576 =
            // 900, which is not less than 900.
            return (dx * dx + dz * dz) < radius * radius;
        }

        /// <summary>True when a blow would be a blow between two players on holy ground.</summary>
        public static bool Blocks(Character victim, Character attacker)
        {
            // Only blows between two different players count. Creatures, tamed animals and
            // self-damage pass through.
            if (!(victim is Player) || !(attacker is Player) || victim == attacker) return false;
            // Either end inside is enough: an attacker outside striking a victim inside is turned
            // away, and so is the reverse.
            return Covers(victim) || Covers(attacker);
        }

        /// <summary>
        /// Only shows the warning; it does not stop the blow itself, which callers decide through
        /// Blocks.
        /// </summary>
        public static void Refuse(Character victim, Character attacker)
        {
            if (!Blocks(victim, attacker)) return;
            if (Time.time - _warnedAt < WarnEverySeconds) return;
            _warnedAt = Time.time;
            Compat.ShowCenterMessage("Odin keeps the peace at the sacred stones.");
        }

        /// <summary>
        /// Removes the spawn dome, its materials and all cached ground readings. The shared
        /// inverted mesh is kept for outposts.
        /// </summary>
        public static void Forget()
        {
            if (_dome != null) UnityEngine.Object.Destroy(_dome);
            _dome = null;
            _builtRadius = 0;
            // Clearing the readings makes the next build read the ground afresh instead of reusing
            // old heights.
            GroundReadings.Clear();
            DropMaterials();
        }

        /// <summary>
        /// Drops the shared inverted mesh, and the ground readings with it.
        /// </summary>
        internal static void ReleaseSharedVisuals()
        {
            // The next call to Inverted makes a fresh copy from whatever mesh it is given.
            if (_inverted != null) UnityEngine.Object.Destroy(_inverted);
            _inverted = null;
            GroundReadings.Clear();
        }

        public static void Update()
        {
            // Without a graphics device there is nothing to draw, so no dome is built.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
                  Player local = Player.m_localPlayer;
            // With no local player, any dome left from an earlier session is torn down.
            if (local == null) { if (_dome != null) Forget(); return; }
            float radius = Radius;
            // The || chain calls Centre only once the radius is positive and the zone system
            // exists.
            if (radius <= 0f || ZoneSystem.instance == null || !Centre(out Vector3 centre)) { if (_dome != null) Forget(); return; }

            Vector3 me = local.transform.position;
            float dx = me.x - centre.x, dz = me.z - centre.z;
            // Horizontal distance only; height is ignored.
            float distance = Mathf.Sqrt(dx * dx + dz * dz);

            // Counts as moved when the radius changed or the centre shifted more than 1 m on
            // either axis.
            bool moved = !Mathf.Approximately(radius, _builtRadius)
                      || Mathf.Abs(centre.x - _builtAt.x) > 1f || Mathf.Abs(centre.z - _builtAt.z) > 1f;
            // Dropping comes before building, so a moved centre still within range is rebuilt at
            // its new place in the same call.
            if (_dome != null && (distance > radius + DropBeyond || moved)) Forget();
            // When Raise returns null, _dome stays null and the next frame tries again. The ground
            // cache limits those retries to a real scan about once a second.
            if (_dome == null && distance < radius + BuildWithin) Build(centre, radius);
        }

        static void Build(Vector3 centre, float radius)
        {
            GameObject root = null;
            try
            {
                // Raise records the materials it creates in _domeMaterials so Forget can release
                // them later.
                root = Raise("ClanWars_Sanctuary", centre, radius, _domeMaterials);
                if (root == null) return;   // terrain not loaded here yet, or a degenerate size
                _dome = root;
                _builtRadius = radius;
                _builtAt = centre;
                Log.Debug("Sanctuary: a dome of " + Mathf.RoundToInt(radius) + " m stands over the world spawn.");
            }
            catch (Exception ex)
            {
                // Raise already cleans up after its own failures. This covers anything thrown
                // after it returns, and DropMaterials ensures no copied material outlives the
                // failed build.
                if (root != null) UnityEngine.Object.Destroy(root);
                DropMaterials();
                Log.Warn("Sanctuary: the dome could not be raised: " + ex.Message);
            }
        }

        /// <summary>One build of the dome, for the world spawn or for an outpost.</summary>
        internal static GameObject Raise(string name, Vector3 centre, float radius, List<Material> made)
        {
            // Non-finite or non-positive input yields no dome. The centre's Y is never read.
            if (float.IsNaN(radius) || float.IsInfinity(radius) || radius <= 0f
                || float.IsNaN(centre.x) || float.IsInfinity(centre.x)
                || float.IsNaN(centre.z) || float.IsInfinity(centre.z)) return null;
            // Sit on the lowest ground the dome will cover, so that none of it dips below its own base.
            if (!TryLowestGround(centre, radius, out float lowest)) return null;
            // Full dome height; the Glass and Glow paths scale from it as well.
            float tall = radius * HeightFactor;

            GameObject root = new GameObject(name);
            // Records the list length so a failure removes only the materials added by this call
            // and keeps earlier entries.
            int start = made != null ? made.Count : 0;
            try
            {
                root.transform.position = new Vector3(centre.x, lowest, centre.z);
                // The clamp goes on the root so it keeps moving the whole dome, children included,
                // as more terrain loads.
                root.AddComponent<GroundClamp>().Configure(centre, radius);

                // The dedicated shield visual is tried first. Its world placement is kept when it
                // is reparented under the root.
                if (ShieldVisual.TryRaise(name + "_DarkBlue", centre, lowest, radius, out GameObject shield))
                    shield.transform.SetParent(root.transform, true);
                else if (TraderField.Get(out TraderField.Field field))
                {
                    // A copy, so that Darken never changes the field's own shared material.
                    Material m = new Material(field.Material);
                    made?.Add(m);
                    Darken(m);

                    Bounds b = field.Mesh.bounds;
                    // Horizontal scale that maps the field's extent onto the radius. For example,
                    // an extent of 10 with radius 50 gives 5.
                    float footprint = radius / Mathf.Max(0.0001f, field.Extent);
                    // For a half shell the full mesh height is the dome; otherwise only the upper
                    // half counts. The 0.0001 floor keeps the division finite.
                    float height = Mathf.Max(0.0001f, field.Half ? b.size.y : b.extents.y);
                    // Vertical scale that stretches that height to the dome's height. For example,
                    // height 16 with tall 80 gives 5.
                    float vertical = tall / height;
                    // The mesh Y that should rest on the ground: the bottom for a half shell, or
                    // the middle for a full one.
                    float floorY = field.Half ? b.min.y : b.center.y;
                    // Shifts the scaled mesh so its bounds centre lies over the root in X and Z
                    // and its floor sits at the root. A bounds centre x of 2 at scale 5 gives an
                    // offset of -10.
                    Vector3 recentre = new Vector3(-b.center.x * footprint, -floorY * vertical, -b.center.z * footprint);
                    Vector3 dome = new Vector3(footprint, vertical, footprint);

                    Part(root.transform, field.Mesh, m, dome, recentre);          // the shell as the field has it
                    // Both shells share the material and placement, so the dome is visible from
                    // inside and outside.
                    Part(root.transform, Inverted(field.Mesh), m, dome, recentre); // the same shell, turned inside out
                }
                else Glass(root.transform, radius, tall, made);  // a tinted stand-in

                // Every path gets the glow, including the one where Glass finds no shader and adds
                // no shell.
                Glow(root.transform, radius, tall);
                return root;
            }
            catch
            {
                // Destroying the root also removes every child built so far.
                UnityEngine.Object.Destroy(root);
                if (made != null)
                {
                    // Walks backwards so each RemoveAt leaves the indices still to visit
                    // unchanged.
                    for (int i = made.Count - 1; i >= start; i--)
                    {
                        if (made[i] != null) UnityEngine.Object.Destroy(made[i]);
                        made.RemoveAt(i);
                    }
                }
                // Rethrows so Build, or another caller, can log the failure.
                throw;
            }
        }

        /// <summary>The field's shell, its triangles wound the other way, so it is seen from the other side too.</summary>
        static Mesh Inverted(Mesh source)
        {
            // Once the copy exists, it is returned for every later call, whatever source is
            // passed.
            if (_inverted != null) return _inverted;
            // Works on a copy so the source mesh keeps its own winding.
            Mesh m = UnityEngine.Object.Instantiate(source);
            try
            {
                m.name = source.name + "_Inside";
                for (int sub = 0; sub < m.subMeshCount; sub++)
                {
                    int[] t = m.GetTriangles(sub);
                    // Reversing the whole index array reverses each triangle's vertex order. For
                    // example, 0,1,2,3,4,5 becomes triangles 5,4,3 and 2,1,0, each wound the other
                    // way.
                    Array.Reverse(t);
                    m.SetTriangles(t, sub);
                }
                Vector3[] normals = m.normals;
                // The normals are flipped to match the new winding so lighting is correct on the
                // inner faces.
                for (int i = 0; i < normals.Length; i++) normals[i] = -normals[i];
                m.normals = normals;
                _inverted = m;
                return m;
            }
            catch
            {
                // A half-built copy is destroyed so it never becomes the shared mesh.
                UnityEngine.Object.Destroy(m);
                throw;
            }
        }

        /// <summary>The lowest Valheim ground height over the planted footprint.</summary>
        internal static bool TryLowestGround(Vector3 centre, float radius, out float lowest) =>
            TryLowestGround(centre, radius, out lowest, out _);

        /// <summary>
        /// Finds the lowest terrain height inside a circle and caches the result per footprint,
        /// including failures, so repeated callers do not rescan every frame.
        /// </summary>
        internal static bool TryLowestGround(Vector3 centre, float radius, out float lowest,
            out bool complete)
        {
            float realtime = Time.realtimeSinceStartup;
            GroundReading cached = null;
            for (int i = 0; i < GroundReadings.Count; i++)
            {
                GroundReading reading = GroundReadings[i];
                // Matches a cached footprint when the centre is within 0.25 m on each axis and the
                // radius is within 0.1 m.
                if (Mathf.Abs(reading.x - centre.x) < 0.25f
                    && Mathf.Abs(reading.z - centre.z) < 0.25f
                    && Mathf.Abs(reading.radius - radius) < 0.1f) { cached = reading; break; }
            }
            // A fresh entry is returned as it stands, even when it records that the ground was not
            // ready.
            if (cached != null && realtime < cached.until)
            {
                lowest = cached.value;
                complete = cached.complete;
                return cached.ready;
            }
            if (cached == null)
            {
                cached = new GroundReading { x = centre.x, z = centre.z, radius = radius };
                GroundReadings.Add(cached);
                // Over 32 entries, the oldest one is evicted.
                if (GroundReadings.Count > 32) GroundReadings.RemoveAt(0);
            }

            ZoneSystem zones = ZoneSystem.instance;
            // Starts at infinity so that any finite sample lowers it.
            lowest = float.PositiveInfinity;
            complete = zones != null && FootprintZonesLoaded(zones, centre, radius);
            // Nothing is scanned until the zone under the centre has loaded.
            bool ready = zones != null && zones.IsZoneLoaded(centre);
            bool finite = false;
            if (ready)
            {
                foreach (var heightmap in Heightmap.GetAllHeightmaps())
                {
                    if (heightmap == null || !heightmap.IsPointInside(centre, radius)) continue;
                    // While the footprint is only partly loaded, heightmaps in zones that have not
                    // loaded yet are skipped.
                    if (!complete && !zones.IsZoneLoaded(heightmap.transform.position)) continue;
                    int width = heightmap.m_width;
                    float spacing = heightmap.m_scale;
                    Vector3 origin = heightmap.transform.position;
                    // Grid vertices run from half the map's size before its origin to half after
                    // it. With width 64 and spacing 1, x goes from origin - 32 to origin + 32 in
                    // 65 steps.
                    float start = width * spacing * 0.5f;
                    for (int row = 0; row <= width; row++)
                    {
                        for (int column = 0; column <= width; column++)
                        {
                            float x = origin.x - start + column * spacing;
                            float z = origin.z - start + row * spacing;
                            float dx = x - centre.x;
                            float dz = z - centre.z;
                            float height = heightmap.GetHeight(column, row) + origin.y;
                            // Only vertices inside the circle with a finite height count, and
                            // finite records that at least one did.
                            if (ShieldGround.IncludeVertex(radius, dx, dz, height, ref lowest)) finite = true;
                        }
                    }
                }
                // Also samples the rim, because the grid spacing can miss ground lying right at
                // the circle's edge.
                bool boundaryReady = ShieldGround.SampleBoundary(radius, (dx, dz) =>
                    zones.GetGroundHeight(new Vector3(centre.x + dx, 0f, centre.z + dz), out float h)
                        ? (float?)h : null, ref lowest, skipUnloaded: !complete);
                // Ready needs both at least one grid vertex and a successful rim pass.
                ready = finite && boundaryReady;
            }
            // On failure, 0 is reported rather than infinity, and the reading is marked
            // incomplete.
            if (!ready) { lowest = 0f; complete = false; }
            cached.ready = ready;
            cached.complete = complete;
            cached.value = lowest;
            cached.until = realtime + (ready && complete
                ? GroundReadyCacheSeconds
                : ready ? GroundPartialRetrySeconds : GroundRetrySeconds);
            return ready;
        }

        /// <summary>True when every zone any part of the planted footprint reaches is generated.</summary>
        static bool FootprintZonesLoaded(ZoneSystem zones, Vector3 centre, float radius)
        {
            const float zoneSize = 64f;
            // Zone i spans from i*64 - 32 to i*64 + 32, so adding half a zone and flooring gives
            // its index. With centre.x 100 and radius 50, the range runs from 1 to 2.
            int minimum = Mathf.FloorToInt((centre.x - radius + zoneSize * 0.5f) / zoneSize);
            int maximum = Mathf.FloorToInt((centre.x + radius + zoneSize * 0.5f) / zoneSize);
            int firstRow = Mathf.FloorToInt((centre.z - radius + zoneSize * 0.5f) / zoneSize);
            int lastRow = Mathf.FloorToInt((centre.z + radius + zoneSize * 0.5f) / zoneSize);
            float radiusSq = radius * radius;
            for (int zoneZ = firstRow; zoneZ <= lastRow; zoneZ++)
            for (int zoneX = minimum; zoneX <= maximum; zoneX++)
            {
                float zoneCentreX = zoneX * zoneSize;
                float zoneCentreZ = zoneZ * zoneSize;
                // Finds the point of the zone's square nearest to the centre. Zones at the corners
                // of the bounding box that the circle never reaches are skipped.
                float x = Mathf.Clamp(centre.x, zoneCentreX - zoneSize * 0.5f, zoneCentreX + zoneSize * 0.5f);
                float z = Mathf.Clamp(centre.z, zoneCentreZ - zoneSize * 0.5f, zoneCentreZ + zoneSize * 0.5f);
                float dx = x - centre.x, dz = z - centre.z;
                if (dx * dx + dz * dz > radiusSq) continue;
                // A single unloaded zone makes the footprint incomplete.
                if (!zones.IsZoneLoaded(new Vector3(zoneCentreX, 0f, zoneCentreZ))) return false;
            }
            return true;
        }

        /// <summary>
        /// Adds one shell child at the given local scale and offset. It neither casts nor receives
        /// shadows.
        /// </summary>
        static void Part(Transform root, Mesh mesh, Material mat, Vector3 scale, Vector3 offset)
        {
            GameObject go = new GameObject("Dome");
            go.transform.SetParent(root, false);
            go.transform.localPosition = offset;
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        /// <summary>
        /// Sets only the properties the material's shader has, so other shaders are left as they
        /// are.
        /// </summary>
        static void Darken(Material m)
        {
            if (m == null) return;
            if (m.HasProperty("_Color")) m.SetColor("_Color", DarkSteel);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 1f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", Polish);
        }

        /// <summary>
        /// A shadowless point light a quarter of the way up the dome, reaching 1.25 times the
        /// radius.
        /// </summary>
        static void Glow(Transform root, float radius, float tall)
        {
            GameObject go = new GameObject("Glow");
            go.transform.SetParent(root, false);
            go.transform.localPosition = new Vector3(0f, tall * 0.25f, 0f);
            Light l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = GlowGold;
            l.range = radius * GlowReach;
            l.intensity = GlowStrength;
            l.shadows = LightShadows.None;
        }

        /// <summary>
        /// The sphere primitive has a diameter of 1, so scaling by twice the radius gives the
        /// dome's radius. Its upper half reaches tall above the root.
        /// </summary>
        static void Glass(Transform root, float radius, float tall, List<Material> made)
        {
            // A tinted sphere, standing in for the dome when the game's own field could
            // not be borrowed.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            // With neither shader available, no shell is drawn and only the glow remains.
            if (shader == null) return;
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "Dome";
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            go.transform.SetParent(root, false);
            go.transform.localScale = new Vector3(radius * 2f, tall * 2f, radius * 2f);
            Renderer r = go.GetComponent<Renderer>();
            Material m = new Material(shader) { color = FallbackGlass };
            made?.Add(m);
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        /// <summary>
        /// Keeps the dome's base on the lowest ground as more of the terrain loads, checking
        /// once a second, and less often once the whole footprint has been read.
        /// </summary>
        sealed class GroundClamp : MonoBehaviour
        {
            Vector3 _centre;
            float _radius;
            float _next;

            public void Configure(Vector3 centre, float radius)
            {
                _centre = centre;
                _radius = radius;
                // The first check comes one retry interval after the dome is raised.
                _next = Time.realtimeSinceStartup + GroundRetrySeconds;
            }

            void Update()
            {
                float realtime = Time.realtimeSinceStartup;
                if (realtime < _next) return;
                _next = realtime + GroundRetrySeconds;
                // When no reading is ready, the clamp simply tries again a second later.
                if (!TryLowestGround(_centre, _radius, out float lowest, out bool complete)) return;
                // A complete reading may move the base up or down, then waits longer before the
                // next check. A partial reading may only lower the base.
                if (complete) _next = realtime + GroundReadyCacheSeconds;
                else if (lowest >= transform.position.y) return;
                // Changes of 5 cm or less are ignored to avoid constant small moves.
                if (Mathf.Abs(transform.position.y - lowest) <= 0.05f) return;
                transform.position = new Vector3(_centre.x, lowest, _centre.z);
            }
        }
    }
}
