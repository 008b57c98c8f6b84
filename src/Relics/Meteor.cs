/*
 * Drops a meteor from a random point in the sky onto a target, then plays an impact that fades out
 * and removes its own object. Begin has to run first: it fixes the start and end points and builds
 * the body, glow, trail, smoke trail, light and roar, keeping them in fields that Update and
 * Strike read. Update eases the object along its path until the fall time is used up, then calls
 * Strike once. A non-negative _struckAt then switches Update to its aftermath branch, which fades
 * the light and ring, stops feeding the column and destroys the object 16 seconds after impact.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ClanWars.Relics;

// A comet arrives from the sky and hits the ground. The rumble reaches the viewer with the
// delay sound would take to travel. A self-destroying effect of limited life.
public class Meteor : MonoBehaviour
{
    /// <summary>
    /// Turns the camera-to-impact distance into a sound delay: 680 units away, the boom waits 2
    /// seconds.
    /// </summary>
    private const float SpeedOfSound = 340f;

    /// <summary>
    /// Update divides by _duration and Strike uses the objects built here, so this must run before
    /// the object's first Update.
    /// </summary>
    public void Begin(Vector3 target, float duration)
    {
        _to = target;
        // The fall time is floored at 0.5 seconds, so a zero or negative duration still gives a
        // visible fall and a non-zero divisor in Update.
        _duration = Mathf.Max(0.5f, duration);
        _start = Time.time;
        float angle = Random.Range(0, Mathf.PI * 2f);
        // The start lies 420 above the target, on a circle of radius 230 around it; angle 0 gives
        // target + (230, 420, 0).
        _from = target + new Vector3(Mathf.Cos(angle) * 230f, 420f, Mathf.Sin(angle) * 230f);
        transform.position = _from;

        // The body and its halo
        GameObject body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // Removed at once rather than at frame end, so the purely visual sphere never takes part
        // in physics.
        DestroyImmediate(body.GetComponent<Collider>());
        body.name = "Meteor";
        body.transform.SetParent(transform, false);
        body.transform.localScale = Vector3.one * 3.5f;
        Renderer renderer = body.GetComponent<Renderer>();
        renderer.sharedMaterial = RelicFx.Mat(null, new Color(1f, 0.95f, 0.8f));
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        _body = body.transform;
        _glow = RelicFx.Quad(transform, "Glow", RelicFx.Soft(), new Color(1f, 0.6f, 0.2f, 0.95f)).transform;
        // Update turns this glow quad to match the camera's rotation each frame while falling.
        _glow.localScale = Vector3.one * 34f;

        // The trail: orange fading inside the smoke it burns through
        _trail = gameObject.AddComponent<TrailRenderer>();
        _trail.time = 2.4f;
        _trail.minVertexDistance = 3f;
        _trail.widthMultiplier = 9f;
        // Width tapers from 9 at the head to 0 at the tail, over 2.4 seconds of history.
        _trail.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(new Color(1f, 0.95f, 0.8f), 0f), new GradientColorKey(new Color(1f, 0.55f, 0.15f), 0.25f), new GradientColorKey(new Color(0.6f, 0.15f, 0.05f), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.3f), new GradientAlphaKey(0f, 1f) });
        _trail.colorGradient = gradient;
        _trail.sharedMaterial = RelicFx.Mat(RelicFx.Line(), Color.white);
        _trail.shadowCastingMode = ShadowCastingMode.Off;
        _trail.receiveShadows = false;

        // Loops at 70 particles a second until Strike zeroes the rate; particles already out live
        // on for their 3 to 5 seconds.
        _smokeTrail = RelicFx.Particles(transform, "SmokeTrail", 400, RelicFx.Soft());
        ParticleSystem.MainModule smokeMain = _smokeTrail.main;
        smokeMain.loop = true;
        smokeMain.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
        smokeMain.startSpeed = new ParticleSystem.MinMaxCurve(0f, 1.5f);
        smokeMain.startSize = new ParticleSystem.MinMaxCurve(6f, 12f);
        smokeMain.startColor = new Color(0.3f, 0.27f, 0.25f, 0.55f);
        ParticleSystem.ShapeModule smokeShape = _smokeTrail.shape;
        smokeShape.shapeType = ParticleSystemShapeType.Sphere;
        smokeShape.radius = 1.5f;
        RelicFx.FadeOverLife(_smokeTrail, new Color(1f, 0.75f, 0.5f), new Color(0.6f, 0.6f, 0.6f), 0.1f);
        ParticleSystem.EmissionModule smokeEmission = _smokeTrail.emission;
        smokeEmission.rateOverTime = 70f;
        _smokeTrail.Play();

        // A strong light, not a shadow-casting one
        _light = gameObject.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.color = new Color(1f, 0.6f, 0.25f);
        _light.range = 120f;
        _light.intensity = 5f;
        _light.shadows = LightShadows.None;

        // The roaring through the air, close
        _roar = RelicAudio.Source3D(gameObject, RelicAudio.Whoosh(), 80f, 2500f, 0.9f);
        if (_roar != null) _roar.Play();
    }

    private void Update()
    {
        // Prefers the game camera and falls back to Camera.main. With neither, the glow is not
        // turned and the boom plays with no delay.
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform
            : (Camera.main != null ? Camera.main.transform : null);

        // _struckAt starts at -1, so a negative value means the meteor is still falling.
        if (_struckAt < 0f)
        {
            // With a 4 second duration, 2 seconds in gives t = 0.5, eased to 0.25, so only a
            // quarter of the path is covered.
            float t = Mathf.Clamp01((Time.time - _start) / _duration);
            transform.position = Vector3.Lerp(_from, _to, t * t); // the accelerating fall
            if (cam != null && _glow != null) _glow.rotation = cam.rotation;
            if (_light != null) _light.intensity = 5f + Random.Range(-1f, 1f);
            // Strike runs on the frame t reaches 1, and the return leaves the aftermath to the
            // next frame.
            if (t >= 1f) Strike(cam);
            return;
        }

        float age = Time.time - _struckAt;
        // The light fades linearly over 1.5 seconds: at 0.75 seconds it is 15, and after that it
        // stays at 0.
        if (_light != null) _light.intensity = 30f * Mathf.Clamp01(1f - age / 1.5f);
        if (_shock != null && _shock.gameObject.activeSelf)
        {
            float progress = Mathf.Clamp01(age / 0.9f);
            // The ring grows from 2 to 60 with an ease-out. At progress 0.5 the factor is 0.75,
            // giving 2 + 58 * 0.75 = 45.5 units.
            _shock.localScale = Vector3.one * Mathf.Lerp(2f, 60f, 1f - (1f - progress) * (1f - progress));
            _shockMat.color = new Color(1f, 0.8f, 0.55f, 0.85f * (1f - progress));
            // Deactivating the ring ends this branch on later frames.
            if (progress >= 1f) _shock.gameObject.SetActive(false);
        }

        // The smoke column stops being fed after a while
        if (_column != null && age > 5f)
        {
            ParticleSystem.EmissionModule emission = _column.emission;
            emission.rateOverTime = 0f;
            _column = null;
        }
        if (age > 16f) Destroy(gameObject);
    }

    private void Strike(Transform cam)
    {
        // From here on Update takes the aftermath branch. The trail and smoke trail only stop
        // emitting, so what they already drew fades out on its own.
        _struckAt = Time.time;
        transform.position = _to;
        _body.gameObject.SetActive(false);
        _glow.gameObject.SetActive(false);
        _trail.emitting = false;
        ParticleSystem.EmissionModule smokeEmission = _smokeTrail.emission;
        smokeEmission.rateOverTime = 0f;
        if (_roar != null) _roar.Stop();
        // The range widens from 120 to 160 for the flash that Update fades.
        _light.range = 160f;

        Quaternion up = Quaternion.Euler(-90f, 0f, 0f); // particle emitters point down the Z axis
        // The impact: a fireball, the dust cloud and the sparks of the rock being thrown about
        Burst("Fireball", 90, new Vector2(0.6f, 1.6f), new Vector2(6f, 22f), new Vector2(3f, 9f),
            new Color(1f, 0.6f, 0.2f), new Color(0.25f, 0.22f, 0.2f), ParticleSystemShapeType.Sphere, 1.5f, Quaternion.identity, -0.2f);
        Burst("Dust", 140, new Vector2(2f, 3.8f), new Vector2(14f, 30f), new Vector2(4f, 9f),
            new Color(0.45f, 0.38f, 0.3f, 0.7f), Color.white, ParticleSystemShapeType.Circle, 2f, up, 0.15f);
        Burst("Sparks", 120, new Vector2(1f, 2.2f), new Vector2(10f, 28f), new Vector2(0.15f, 0.4f),
            new Color(1f, 0.8f, 0.4f), new Color(1f, 0.3f, 0.1f), ParticleSystemShapeType.Hemisphere, 1f, up, 1.2f);

        // The column of smoke standing over the impact
        _column = RelicFx.Particles(transform, "SmokeColumn", 200, RelicFx.Soft());
        _column.transform.rotation = up;
        ParticleSystem.MainModule columnMain = _column.main;
        columnMain.loop = true;
        columnMain.startLifetime = new ParticleSystem.MinMaxCurve(5f, 9f);
        columnMain.startSpeed = new ParticleSystem.MinMaxCurve(3f, 6f);
        columnMain.startSize = new ParticleSystem.MinMaxCurve(6f, 14f);
        columnMain.startColor = new Color(0.18f, 0.16f, 0.15f, 0.6f);
        ParticleSystem.ShapeModule columnShape = _column.shape;
        columnShape.shapeType = ParticleSystemShapeType.Cone;
        columnShape.angle = 15f;
        columnShape.radius = 3f;
        RelicFx.FadeOverLife(_column, Color.white, new Color(0.6f, 0.6f, 0.6f), 0.2f);
        ParticleSystem.EmissionModule columnEmission = _column.emission;
        columnEmission.rateOverTime = 12f;
        _column.Play();

        // The shockwave ring lying on the ground
        GameObject ring = RelicFx.Quad(transform, "Shockwave", RelicFx.Ring(), new Color(1f, 0.8f, 0.55f, 0.85f));
        ring.transform.position = _to + Vector3.up * 0.5f;
        ring.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        _shock = ring.transform;
        _shockMat = ring.GetComponent<Renderer>().sharedMaterial;

        // And the sound, which arrives when it would have arrived
        AudioSource boom = RelicAudio.Source3D(gameObject, RelicAudio.Boom(), 150f, 4000f, 1f);
        if (boom != null)
        {
            float distance = cam != null ? Vector3.Distance(cam.position, _to) : 0f;
            boom.PlayDelayed(Mathf.Min(distance / SpeedOfSound, 8f));
        }

        // And the quake, on whoever is close enough to be feeling it
        Player player = Player.m_localPlayer;
        if (player != null && GameCamera.instance != null && Vector3.Distance(player.transform.position, _to) < 300f)
            GameCamera.instance.AddShake(_to, 300f, 4f, false);
    }

    /// <summary>
    /// A one-shot emitter: each Vector2 is a min-to-max range, and no emission rate is set, so the
    /// only particles are the count emitted at once below.
    /// </summary>
    private void Burst(string name, int count, Vector2 life, Vector2 speed, Vector2 size,
        Color colour, Color fadeTo, ParticleSystemShapeType shapeType, float radius, Quaternion rotation, float gravity)
    {
        // Capacity is twice count, so one Emit(count) fits without hitting the particle limit.
        ParticleSystem p = RelicFx.Particles(transform, name, count * 2, RelicFx.Soft());
        p.transform.rotation = rotation;
        ParticleSystem.MainModule main = p.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed.x, speed.y);
        main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
        main.startColor = colour;
        main.gravityModifier = gravity;
        ParticleSystem.ShapeModule shape = p.shape;
        shape.shapeType = shapeType;
        shape.radius = radius;
        RelicFx.FadeOverLife(p, Color.white, fadeTo, 0.05f);
        p.Play();
        p.Emit(count);
    }

    private void OnDestroy()
    {
        // Runs on the 16 second destroy as well as any earlier removal, handing the object to
        // RelicFx for material cleanup.
        RelicFx.DestroyOwnedMaterials(gameObject);
    }

    private Vector3 _from, _to;
    private float _start, _duration;
    private float _struckAt = -1f;
    private Transform _body, _glow, _shock;
    private Material _shockMat;
    private Light _light;
    private TrailRenderer _trail;
    private ParticleSystem _smokeTrail, _column;
    private AudioSource _roar;
}
