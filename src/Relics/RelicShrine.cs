using System;
using System.Collections.Generic;
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Util;
using UnityEngine;
using Log = ClanWars.Util.Log;
using Random = UnityEngine.Random;
using Time = UnityEngine.Time;

namespace ClanWars.Relics
{
  // The world rendering of a relic that is somewhere in the world: the model turning, held up in a soft
  // bubble of Odin's protection.
  public class RelicShrine : MonoBehaviour, Hoverable
  {
    const float RelicHeight = 2.4f;    // the relic, at chest height, turning about itself
    const float RelicSize = 0.575f;    // its widest measure
    const float BubbleRadius = 1.5f;   // the bubble's skin
    const float GlowSize = 2.2f;       // the glory around it
    const float BubbleFadeStart = 300f; // the bubble starts fading with five minutes of protection left
    const float BeamHeight = 140f;     // the word of where it is, visible from far off
    const float BeamFade = 2.6f;       // the beam's foot fades in over this height
    const float HumRadius = 9f;        // Odin's sound, with falloff
    const float HumVolume = .25f;
    static readonly Color Gold = new Color(1f, .8f, .36f);
    static readonly Color PaleGold = new Color(1f, .93f, .72f);

    ZNetView _nview;
    string _key;
    bool _loose;
    float _height = RelicHeight;

    Transform _pivot, _model, _shade, _glow, _flare, _beam, _beamCore;
    Transform _bubble;
    readonly List<Action<float>> _bubbleFade = new List<Action<float>>();
    float _bubbleShown = -1f;

    SphereCollider _wall;                       // the bubble's skin, which nobody can cross
    readonly List<ParticleSystem> _particles = new List<ParticleSystem>();
    // Every material spawned, so the whole shrine can be faded out when the relic has moved on.
    readonly List<KeyValuePair<Material, float>> _materials = new List<KeyValuePair<Material, float>>();
    AudioSource _hum;                                     // Odin's sound, softening when the bubble does

    Renderer _dome;             // the fallback sphere, when no glass scene is found
    Light _light;
    float _fadeStartedAt = -1f;

    static Shader _shader;
    static Texture2D _soft, _shadeTex, _beamTex, _domeTex;

    void Awake()
    {
      _nview = GetComponent<ZNetView>();
    }

    // A relic cast loose is put into the shrine's form without ever having been in the world.
    public void Loose(string key, float height)
    {
      _loose = true;
      _key = key;
      _height = height;
    }

    void Start()
    {
      if (!_loose)
      {
        if (!_nview || !_nview.IsValid())
          return;
        _key = _nview.GetZDO().GetString(RelicItems.ZKey, "");
        _landsAt = _nview.GetZDO().GetLong(RelicItems.ZLand, 0);
      }

      BuildRelic();
      ApplyLanding();

      // No graphics device (a dedicated server): only the relic itself is built.
      if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        return;

      // The shader is shared across shrines and looked up only once it has been found.
      _shader = _shader ? _shader : Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
      if (!_shader)
      {
        Log.Warn("Relic shrine: no usable shader; only the relic itself is shown.");
        return;
      }

      MakeTextures();
      try
      {
        BuildLight();
        // Only the bubble depends on the relic being in the world; the glow is built in both
        // cases.
        if (!_loose) BuildBubble(); BuildGlow();
        BuildBeam(); BuildParticles(); BuildHum();
      }
      catch (Exception e)
      {
        // Odin's light is a treasure; a shader entry the client does not carry is no reason to be refused the relic.
        Log.Warn($"Relic shrine: part of Odin's light could not be drawn: {e.Message}");
      }
      // Parts built after the first check start active; clearing the flag makes the second check
      // hide them too if the relic has not landed yet.
      _landChecked = false;
      ApplyLanding();
    }

    // The relic lands at the time the server set; until then the shrine's children stay hidden.
    long _landsAt;
    bool _landChecked;
    bool _waiting;

    bool ApplyLanding()
    {
      // A landing time of zero or below means no wait; the shrine shows at once.
      bool waiting = _landsAt > 0 && RelicCrater.WorldMs() < _landsAt;
      // Children are toggled only when the waiting state changes, so Update does not call
      // SetActive on every child each frame.
      if (_landChecked && waiting == _waiting) return waiting;
      _landChecked = true;
      _waiting = waiting;

      for (int i = 0; i < transform.childCount; i++)
        transform.GetChild(i).gameObject.SetActive(!waiting);
      // Resetting the shown value forces the next Update to reapply every bubble fade, since the
      // bubble's parts were hidden until now.
      if (!waiting) _bubbleShown = -1f;   // the bubble rises once, the moment the relic lands

      return waiting;
    }

    void BuildRelic()
    {
      _pivot = new GameObject("RelicPivot").transform;
      _pivot.SetParent(transform, false);
      _pivot.localPosition = new Vector3(0f, _height, 0f);

      // What the item is worn as, when it has a necklace at all; the lifted rendering for everything else.
      var necklace = RelicModels.Necklace(_key, _pivot, gameObject.layer);
      var lifted = necklace ? null : RelicItems.Visual(_key);
      if (necklace)
      {
        necklace.name = "Relic";
        _model = necklace.transform;
        FitModel(_model, RelicSize);
      }
      else if (lifted)
      {
        var model = UnityEngine.Object.Instantiate(lifted, _pivot);
        model.name = "Relic";
        model.transform.localPosition = Vector3.zero;
        model.transform.localRotation = Quaternion.identity;
        model.SetActive(true);
        _model = model.transform;
        FitModel(_model, RelicSize);
      }

      if (_loose) return;

      // The hover surface covers the whole bubble.
      var hover = new GameObject("Hover");
      hover.transform.SetParent(_pivot, false);
      hover.layer = LayerMask.NameToLayer("item");
      hover.AddComponent<SphereCollider>().radius = BubbleRadius;

      // The barrier is the bubble's own skin, on a solid layer, so nobody gets through.
      var walls = new GameObject("BubbleWall");
      walls.transform.SetParent(transform, false);
      // The wall uses the fixed relic height, not the pivot's bob, so the barrier does not move
      // each frame.
      walls.transform.localPosition = new Vector3(0f, RelicHeight, 0f);
      var solid = LayerMask.NameToLayer("static_solid");
      // Where the solid layer does not exist, layer 0 is used instead.
      walls.layer = solid >= 0 ? solid : 0;
      _wall = walls.AddComponent<SphereCollider>();
      _wall.radius = BubbleRadius;
    }

    // Scaled to its widest dimension and centred back on the pivot, because models are not always drawn
    // around their origin.
    void FitModel(Transform model, float size)
    {
      if (!TryBounds(model, out var bounds)) return;
      float widest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
      // A model with almost no extent is left as it is, so the division above stays finite.
      if (widest < 1e-3f) return;

      // The scale factor is held between 0.25 and 12, so a tiny or huge model is never blown up or
      // shrunk without limit; a 2.3 wide model gets 0.575 / 2.3 = 0.25.
      model.localScale *= Mathf.Clamp(size / widest, 0.25f, 12f);
      // Bounds are measured again after scaling, because the centre moves with the scale.
      if (TryBounds(model, out bounds))
        model.position += _pivot.position - bounds.center;
    }

    static bool TryBounds(Transform root, out Bounds bounds)
    {
      bounds = default;
      bool any = false;
      // Only mesh renderers count, so particle effects are left out of the measure.
      foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        if (renderer.enabled && (renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
        {
          if (!any) bounds = renderer.bounds;
          else bounds.Encapsulate(renderer.bounds);
          any = true;
        }
      return any;
    }

    void BuildLight()
    {
      var lightGo = new GameObject("Light");
      lightGo.transform.SetParent(_pivot, false);
      _light = lightGo.AddComponent<Light>();
      _light.type = LightType.Point;
      _light.color = Gold;
      _light.range = 14f;
      _light.intensity = 2f;
      // Shadows: a per-frame shadow map from a moving light for nothing.
      _light.shadows = LightShadows.None;
    }

    // The bubble: the glass mesh of a found scene, mirrored into a whole sphere where only a half is found.
    void BuildBubble()
    {
      var holder = new GameObject("OdinBubble").transform;
      holder.SetParent(_pivot, false);
      _bubble = holder;

      if (TraderField.Get(out var scene))
      {
        var material = new Material(scene.Material);
        _materials.Add(new KeyValuePair<Material, float>(material,
          material.HasProperty("_Color") ? material.color.a : 1f));
        FadeWithBubble(material);

        // The found mesh is scaled so its extent matches the bubble radius; the floor keeps a zero
        // extent from dividing by zero.
        float scale = BubbleRadius / Mathf.Max(0.0001f, scene.Extent);
        // A half mesh is placed with its flat base at the pivot; a whole mesh is centred on it.
        BubblePart(holder, scene.Mesh, material, new Vector3(1f, 1f, 1f) * scale, -scale * (scene.Half
          ? new Vector3(scene.Mesh.bounds.center.x, scene.Mesh.bounds.min.y, scene.Mesh.bounds.center.z)
          : scene.Mesh.bounds.center));
        // A half mesh gets a second copy mirrored in Y below the pivot, so the two together close
        // the sphere.
        if (scene.Half)
          BubblePart(holder, scene.Mesh, material, new Vector3(1f, -1f, 1f) * scale,
            new Vector3(-scene.Mesh.bounds.center.x * scale, scene.Mesh.bounds.min.y * scale,
              -scene.Mesh.bounds.center.z * scale));
        return;
      }

      // No glass scene found: a plain sphere of the bubble's radius, drawn with the rune texture.
      var dome = GameObject.CreatePrimitive(PrimitiveType.Sphere);
      dome.name = "Bubble";
      // The primitive's own collider is removed so the wall collider alone decides who passes.
      UnityEngine.Object.DestroyImmediate(dome.GetComponent<Collider>());
      dome.transform.SetParent(holder, false);
      dome.transform.localScale = Vector3.one * BubbleRadius * 2f;
      _dome = dome.GetComponent<Renderer>();
      _dome.sharedMaterial = Mat(_domeTex, Gold, 1f);
      FadeWithBubble(_dome.sharedMaterial);
      _dome.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      _dome.receiveShadows = false;
    }

    static void BubblePart(Transform holder, Mesh mesh, Material material, Vector3 scale, Vector3 offset)
    {
      var part = new GameObject("Bubble");
      part.transform.SetParent(holder, false);
      part.transform.localPosition = offset;
      part.transform.localScale = scale;
      part.AddComponent<MeshFilter>().sharedMesh = mesh;
      var renderer = part.AddComponent<MeshRenderer>();
      renderer.sharedMaterial = material;
      renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      renderer.receiveShadows = false;
    }

    void BuildGlow()
    {
      if (!_loose)
      {
        _shade = Quad("BubbleShade", _shadeTex, Color.white, .9f).transform;
        _shade.SetParent(_pivot, false);
        FadeWithBubble(_shade.GetComponent<Renderer>().sharedMaterial);
      }

      _glow = Quad("Glow", _soft, Gold, .4f).transform;
      _glow.SetParent(_pivot, false);
      _glow.localScale = Vector3.one * GlowSize;

      _flare = Quad("Flare", _soft, PaleGold, .6f).transform;
      _flare.SetParent(_pivot, false);
      _flare.localScale = Vector3.one * .6f;
    }

    void BuildBeam()
    {
      _beam = Quad("OdinBeam", _beamTex, Gold, 0.28f).transform;
      _beam.localScale = new Vector3(1.8f, BeamHeight, 1f);
      _beam.localPosition = new Vector3(0f, _height + BeamHeight / 2f, 0f);

      _beamCore = Quad("OdinBeamCore", _beamTex, PaleGold, 0.48f).transform;
      _beamCore.localScale = new Vector3(0.45f, BeamHeight, 1f);
      _beamCore.localPosition = new Vector3(0f, _height + BeamHeight / 2f, 0f);
    }

    void BuildParticles()
    {
      // The rising motes of glory, streaming up from the foot of the beam.
      var motes = Particles("Motes", new Vector3(0f, 0.2f, 0f), Quaternion.Euler(-90f, 0f, 0f), 300);
      var main = motes.main;
      main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5.5f);
      main.startSpeed = new ParticleSystem.MinMaxCurve(.8f, 2.2f);
      main.startSize = new ParticleSystem.MinMaxCurve(.07f, .2f);
      main.startColor = PaleGold;

      var shape = motes.shape;
      shape.shapeType = ParticleSystemShapeType.Cone;
      shape.angle = 6f;
      shape.radius = 2.6f;

      // A slow orbit around the beam.
      var velocity = motes.velocityOverLifetime;
      velocity.enabled = true;
      velocity.space = ParticleSystemSimulationSpace.Local;
      velocity.x = velocity.y = velocity.z = new ParticleSystem.MinMaxCurve(0f);
      velocity.orbitalZ = new ParticleSystem.MinMaxCurve(.9f);

      Emit(motes, 34f);
      var sparks = Particles("Sparks", new Vector3(0f, _height, 0f), Quaternion.identity, 120);
      main = sparks.main;
      main.startLifetime = new ParticleSystem.MinMaxCurve(.8f, 1.8f);
      main.startSpeed = new ParticleSystem.MinMaxCurve(.1f, .5f);
      main.startSize = new ParticleSystem.MinMaxCurve(.04f, .11f);
      main.startColor = Color.white;
      shape = sparks.shape;
      shape.shapeType = ParticleSystemShapeType.Sphere;
      shape.radius = BubbleRadius * .6f;
      Emit(sparks, 16f);
    }

    // Odin's voice over the place, down with the bubble: 3D out to nine metres, with a cave reverb.
    void BuildHum()
    {
      var hum = RelicAudio.Hum();
      if (!hum) return;

      _hum = _pivot.gameObject.AddComponent<AudioSource>();
      _hum.clip = hum;
      _hum.loop = true;
      _hum.playOnAwake = false;
      _hum.spatialBlend = 1f;
      _hum.rolloffMode = AudioRolloffMode.Linear;
      _hum.minDistance = 2f;
      _hum.maxDistance = HumRadius;
      _hum.dopplerLevel = 0f;
      _hum.volume = HumVolume;
      _hum.outputAudioMixerGroup = RelicAudio.AmbientGroup();
      // Starting at a random point in the clip keeps nearby shrines from humming in step; the 0.99
      // keeps the start inside the clip.
      _hum.time = Random.Range(0f, hum.length * .99f);
      _pivot.gameObject.AddComponent<AudioReverbFilter>().reverbPreset = AudioReverbPreset.Cave;
      _hum.Play();
    }

    ParticleSystem Particles(string name, Vector3 localPos, Quaternion rot, int max)
    {
      var go = new GameObject(name);
      go.transform.SetParent(transform, false);
      go.transform.localPosition = localPos;
      go.transform.localRotation = rot;
      var ps = go.AddComponent<ParticleSystem>();
      // The system is stopped and cleared before its settings change, since some main module
      // settings cannot be set while it plays.
      ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

      var main = ps.main;
      main.loop = true;
      main.playOnAwake = true;
      main.simulationSpace = ParticleSystemSimulationSpace.World;
      main.maxParticles = max;
      main.gravityModifier = 0f;

      var color = ps.colorOverLifetime;
      color.enabled = true;
      var fade = new Gradient();
      fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
        new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .2f), new GradientAlphaKey(.8f, .7f), new GradientAlphaKey(0f, 1f) });
      color.color = fade;

      var pr = go.GetComponent<ParticleSystemRenderer>();
      pr.sharedMaterial = Mat(_soft, Color.white, 1f);
      pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      pr.receiveShadows = false;
      _particles.Add(ps);
      return ps;
    }

    static void Emit(ParticleSystem ps, float rate)
    {
      var em = ps.emission;
      em.enabled = true;
      em.rateOverTime = rate;
      ps.Play(true);
    }

    // The shrine's own numbers: how long the protection has left, read off the state the delta arrived in.
    float ProtectionLeft()
    {
      var state = ClanClient.Instance?.State;
      var relic = state?.relics?.Find(r => r.key == _key);
      // Minus one means the relic is not in the world, or unknown; Update then shows the bubble at
      // full.
      if (relic == null || relic.place != (int)RelicPlace.InTheWorld) return -1f;
      // The protection counts down by the time since the state arrived, never below zero.
      return Mathf.Max(0f, relic.protectionLeft - WarMap.SinceState);
    }

    // Every glass part of the bubble fades with it: distortion-like float parameters scale with the bubble,
    // and the tint they are seen through loses its alpha.
    void FadeWithBubble(Material m)
    {
      var shader = m ? m.shader : null;
      if (!shader) return;
      for (int i = 0; i < shader.GetPropertyCount(); i++)
      {
        var name = shader.GetPropertyName(i);
        var lower = name.ToLowerInvariant();
        int id = Shader.PropertyToID(name);
        var type = shader.GetPropertyType(i);
        // Float parameters are picked by name only; any float whose name holds one of these words
        // fades with the bubble.
        if ((type == UnityEngine.Rendering.ShaderPropertyType.Float || type == UnityEngine.Rendering.ShaderPropertyType.Range) &&
            (lower.Contains("distort") || lower.Contains("refract") || lower.Contains("strength") ||
             lower.Contains("bump") || lower.Contains("intensity") || lower.Contains("alpha") || lower.Contains("opacity")))
        {
          // The full value is captured once, so each fade scales from the original and never
          // compounds.
          float full = m.GetFloat(id);
          _bubbleFade.Add(k => m.SetFloat(id, full * k));
        }
        else if (type == UnityEngine.Rendering.ShaderPropertyType.Color && (lower == "_color" || lower == "_tintcolor"))
        {
          var full = m.GetColor(id);
          _bubbleFade.Add(k => m.SetColor(id, new Color(full.r, full.g, full.b, full.a * k)));
        }
      }
    }

    Material Mat(Texture2D tex, Color c, float alpha)
    {
      var m = new Material(_shader) { mainTexture = tex, color = new Color(c.r, c.g, c.b, alpha) };
      _materials.Add(new KeyValuePair<Material, float>(m, alpha));
      return m;
    }

    // A billboard quad, its collider removed at once.
    GameObject Quad(string name, Texture2D tex, Color c, float alpha)
    {
      var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
      go.name = name;
      UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
      go.transform.SetParent(transform, false);
      var r = go.GetComponent<Renderer>();
      r.sharedMaterial = Mat(tex, c, alpha);
      r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      r.receiveShadows = false;
      return go;
    }

    static void MakeTextures()
    {
      // Textures are shared across all shrines and built only once.
      if (_soft != null) return;

      // Warm radial falloff for every Sprites/Default billboard and particle.
      _soft = NewTex(64, 64, false);
      Fill(_soft, (u, v) =>
      {
        float d = Mathf.Clamp01(new Vector2(u - .5f, v - .5f).magnitude * 2f);
        return (1f - d) * (1f - d);
      });
      _soft.wrapMode = TextureWrapMode.Clamp;

      var lightDir = new Vector3(-.45f, .65f, .6f).normalized;

      // The shade: a lit hemisphere with a Fresnel-like glow toward its edge, a hot specular of its own and a
      // little warm rim on the side away from the light.
      _shadeTex = NewTex(256, 256, false);
      FillColor(_shadeTex, (u, v) =>
      {
        float x = u * 2f - 1f, y = v * 2f - 1f;
        float rr = Mathf.Sqrt(x * x + y * y);
        if (rr >= 1f) return Color.clear;   // outside the disc
        float z = Mathf.Sqrt(1f - rr * rr);
        var facing = new Vector3(x, y, z);
        float glow = 1f - Mathf.Exp(-.45f / Mathf.Max(.08f, z));
        float day = Mathf.Clamp01(Vector3.Dot(facing, lightDir));
        var c = Color.Lerp(new Color(.02f, .03f, .06f), new Color(.17f, .21f, .3f), day);
        var mirror = 2f * Vector3.Dot(lightDir, facing) * facing - lightDir;
        float shine = Mathf.Pow(Mathf.Clamp01(mirror.z), 24f);
        float warm = Mathf.Pow(1f - z, 3f) * Mathf.Clamp01(.5f - Vector3.Dot(facing, lightDir) * .5f) * .35f;
        c += new Color(1f, .95f, .85f) * (shine * .9f) + new Color(.9f, .8f, .55f) * warm;
        // The glow runs out softly at the disc's own edge.
        c.a = Mathf.Clamp01(glow * .85f + shine * .6f + warm) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - rr) / .06f));
        return c;
      });
      _shadeTex.wrapMode = TextureWrapMode.Clamp;

      // The beam rises above the relic's plinth: fading in over its foot, then streaming up and fading to
      // nothing at BeamHeight above it.
      float beamFade = BeamFade / BeamHeight;
      _beamTex = NewTex(32, 2048, false);
      Fill(_beamTex, (u, v) =>
      {
        float soft = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(u * 2f - 1f)), 1.6f);
        float up = Mathf.Pow(1f - v, 1.4f);
        float top = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(v / beamFade));
        return Mathf.Clamp01(soft * up * top);
      });
      _beamTex.wrapMode = TextureWrapMode.Clamp;

      // The bubble: a faint shell with a grid of rune-like lines and a brighter equator; U tiles so the shell
      // can be scrolled around for the slow drift.
      _domeTex = NewTex(512, 256, true);
      Fill(_domeTex, (u, v) =>
      {
        // The factor turns the distance from a line into roughly pixel widths of the 512 wide
        // texture over 24 cells, so the lines stay a pixel or two thick.
        float a = Mathf.Abs(Mathf.Repeat(u * 24f + .5f, 1f) - .5f) * 21.333f;
        float b = Mathf.Abs(Mathf.Repeat(v * 18f + .5f, 1f) - .5f) * 14.222f;
        float runes = Mathf.Max(Mathf.Clamp01(1.6f - a), Mathf.Clamp01(1.6f - b));
        // Runes fade out toward the poles, which would otherwise pinch together.
        runes *= Mathf.Clamp01((1f - Mathf.Abs(v * 2f - 1f)) * 5f);
        float equator = Mathf.Exp(-Mathf.Abs(v - .5f) * 30f);
        return Mathf.Clamp01(.05f + runes * .3f + equator * .3f);
      });
      _domeTex.wrapModeU = TextureWrapMode.Repeat;
      _domeTex.wrapModeV = TextureWrapMode.Clamp;
    }

    static Texture2D NewTex(int w, int h, bool mips)
    {
      var t = new Texture2D(w, h, TextureFormat.RGBA32, mips);
      t.filterMode = FilterMode.Bilinear;
      // The textures outlive any one shrine and are never destroyed with it.
      t.hideFlags = HideFlags.HideAndDontSave;
      return t;
    }

    static void Fill(Texture2D tex, Func<float, float, float> alpha)
    {
      int w = tex.width, h = tex.height;
      var pixels = new Color32[w * h];
      for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
          pixels[y * w + x] = new Color32(255, 255, 255,
            (byte)Mathf.RoundToInt(alpha((x + .5f) / w, (y + .5f) / h) * 255f));
      tex.SetPixels32(pixels);
      // Mip levels are rebuilt only for textures created with them.
      tex.Apply(tex.mipmapCount > 1, false);
    }

    static void FillColor(Texture2D tex, Func<float, float, Color> color)
    {
      int w = tex.width, h = tex.height;
      var pixels = new Color32[w * h];
      for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
          pixels[y * w + x] = color((x + .5f) / w, (y + .5f) / h);
      tex.SetPixels32(pixels);
      tex.Apply(tex.mipmapCount > 1, false);
    }

    void Update()
    {
      // Until the relic has landed, nothing of the shrine is shown.
      if (ApplyLanding()) return;

      float t = Time.time;
      float dt = Time.deltaTime;
      if (_pivot)
        _pivot.localPosition = new Vector3(0f, _height + Mathf.Sin(t * 1.3f) * .18f, 0f);
      if (_model)
        _model.Rotate(0f, 40f * dt, 0f, Space.World);

      float protectionLeft = ProtectionLeft();
      // Once the shrine has begun to fade, the bubble is gone whatever protection is left.
      float bubble = _fadeStartedAt >= 0f
        ? 0f
        : protectionLeft < 0f ? 1f : Mathf.Clamp01(protectionLeft / BubbleFadeStart);
      // Fades are applied only when the value has moved by more than 0.002, so materials are not
      // rewritten every frame.
      if (!_loose && Mathf.Abs(bubble - _bubbleShown) > 0.002f)
      {
        _bubbleShown = bubble;
        foreach (var fade in _bubbleFade) fade(bubble);
        if (_bubble) _bubble.gameObject.SetActive(bubble > 0.001f);
        if (_wall) _wall.enabled = bubble > 0.001f;
        if (_hum)
        {
          _hum.volume = HumVolume * bubble;
          if (bubble <= 0.001f && _hum.isPlaying) _hum.Stop();
        }
      }

      var cam = GameCamera.instance ? GameCamera.instance.transform
        : Camera.main ? Camera.main.transform : null;
      if (cam && _pivot)
      {
        // Toward the camera from the pivot, so the billboards face the way you look at them.
        var toCam = cam.position - _pivot.position;
        // A camera at the pivot gets a fixed direction rather than a zero vector that cannot be
        // normalized.
        toCam = toCam.sqrMagnitude > 1e-4f ? toCam.normalized : Vector3.forward;
        if (_glow)
        {
          float distance = Vector3.Distance(cam.position, _pivot.position);
          // The shade only shows from outside the bubble, and only while the bubble does.
          bool showShade = _shade && distance > BubbleRadius * 1.05f && _bubbleShown > 0.001f;
          if (_shade) _shade.gameObject.SetActive(showShade);
          if (showShade)
          {
            // The shade is sized to the sphere's silhouette as seen from the camera, sat just behind the
            // pivot on the far side.
            float sin = Mathf.Clamp(BubbleRadius / distance, 0f, .999f);
            float tan = Mathf.Tan(Mathf.Asin(sin));
            float standoff = BubbleRadius * .9f;
            _shade.rotation = cam.rotation;
            _shade.position = _pivot.position - toCam * standoff;
            // The quad is sized to the silhouette's width at its own distance; at 15 metres the
            // sine is 0.1, giving about 0.2 times 16.35.
            _shade.localScale = Vector3.one * ((distance + standoff) * 2f * tan);
          }
          _glow.rotation = cam.rotation;
          _glow.position = _pivot.position - toCam * .3f;
          _glow.localScale = Vector3.one * GlowSize * (1f + Mathf.Sin(t * 2.1f) * .05f);
          _flare.rotation = cam.rotation;
          _flare.position = _pivot.position - toCam * .2f;
        }
        // Each of the beam's quads turns on its own vertical axis to face the camera horizontally.
        foreach (var beam in new[] { _beam, _beamCore })
        {
          if (!beam) continue;
          var toCamHoriz = cam.position - beam.position;
          toCamHoriz.y = 0f;
          // A camera straight above or below a beam leaves no horizontal direction, so the beam
          // keeps its last turn.
          if (toCamHoriz.sqrMagnitude > .01f)
            beam.rotation = Quaternion.LookRotation(-toCamHoriz);
        }
      }
      if (_dome)
        _dome.sharedMaterial.mainTextureOffset = new Vector2(Mathf.Repeat(t * .02f, 1f), 0f);

      float alpha = 1f;
      if (_nview && _nview.IsValid())
      {
        // Once the relic is gone from here, the whole shrine fades out over the configured time.
        if (_fadeStartedAt < 0f && _nview.GetZDO().GetLong(RelicItems.ZFade, 0) != 0)
        {
          _fadeStartedAt = t;
          if (_model) _model.gameObject.SetActive(false);
          foreach (var ps in _particles) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        if (_fadeStartedAt >= 0f)
        {
          // The fade time is at least 0.1 seconds, so a zero or negative setting does not divide
          // by zero.
          alpha = 1f - Mathf.Clamp01((t - _fadeStartedAt) / Mathf.Max(0.1f, RelicConfig.Value("RelicBubbleFadeSeconds")));
          foreach (var fade in _materials)
            if (fade.Key.HasProperty("_Color"))
            {
              var c = fade.Key.color;
              // Each material returns toward its own starting alpha, scaled by the fade.
              fade.Key.color = new Color(c.r, c.g, c.b, fade.Value * alpha);
            }
          if (alpha <= 0f)
            foreach (Transform child in transform) child.gameObject.SetActive(false);
        }
      }
      if (_light) _light.intensity = (2f + Mathf.Sin(t * 2.1f) * .5f) * alpha;
    }

    void OnDestroy()
    {
      foreach (var fade in _materials)
        if (fade.Key != null) Destroy(fade.Key);   // runtime instances only
      _materials.Clear();
    }

    public float GetHoverOffset() => 0f;

    public string GetHoverName()
    {
      var d = RelicDef.ByKey(_key);
      return Local(d != null ? d.Name : "Odin-Sent Relic");
    }

    public string GetHoverText()
    {
      var d = RelicDef.ByKey(_key);
      if (d == null) return Local("Odin-Sent Relic");

      string head = $"<color=#FFD37A>{d.Name}</color>\nOdin-Sent {d.Category} Relic";
      if (_fadeStartedAt >= 0f) return Local(head + "\nOdin's protection has faded");

      // Count the protection down on this shrine: the server's reading was taken when the delta arrived,
      // and from then on it runs by the local clock.
      var relic = ClanClient.Instance.State.relics.Find(r => r.key == _key);
      // With no matching relic in the state the countdown shows zero.
      long left = relic == null ? 0 : (long)Mathf.Max(0f, relic.protectionLeft - WarMap.SinceState);
      return Local(head + $"\n<color=#9A8C74>Protected by Odin - {RelicTime.Clock(left)} until it can be claimed</color>");
    }

    static string Local(string english)
      => Localization.instance == null ? I18n.LocalizationRuntime.Render(english) : Localization.instance.Localize(english);
  }
}
