using System.Collections.Generic;
using ClanWars.Client;
using ClanWars.I18n;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ClanWars.Store;

/// A townsperson of the Sanctuary. Wanders the meadow, faces whoever is talking to it,
/// and stops to talk when somebody uses it. Walking is computed by the instance's owner.
public abstract class SanctuaryNpc : MonoBehaviour, Hoverable, Interactable
{
    private const float WalkSpeed = 1.3f;
    /// Stay this far inside the wall.
    private const float Margin = 8f;
    /// How long a person keeps facing whoever last spoke to them.
    private const float TalkHold = 3f;
    /// Another person closer than this makes a spot too crowded to step to.
    private const float KeepApart = 4f;
    /// A computed step this tall is a wall, or the ground falling away at the meadow's edge.
    private const float MaxStep = 0.6f;

    private static readonly int ForwardSpeed = Animator.StringToHash("forward_speed");
    private static readonly int OnGround = Animator.StringToHash("onGround");

    // Layer masks, built once.
    private static int _blockMask = -1;
    private static int _groundMask = -1;

    // Every enabled person, for keeping them apart.
    private static readonly List<SanctuaryNpc> Live = new();

    private ZNetView _nview;
    private Animator _anim;
    private Vector3 _target;
    private bool _hasTarget;
    private float _pauseUntil;

    // Who we are talking to, known only here.
    private float _talkUntil;
    private Vector3 _faceAt;
    private long _talker;

    // Walk speed read off the motion, since root motion is off.
    private Vector3 _lastPos;
    private Vector3 _home;
    private float _speed;
    private bool _grounded;

    /// Who this is, as a page shows them.
    public abstract string PersonName { get; }
    /// What they do, shown under their name on the hover.
    public abstract string Title { get; }
    /// "Enter" / "Mirror" / "Buy" / "Account": the verb on the hover.
    protected abstract string Verb { get; }
    /// The RPC sent to the owner when somebody stops to use it, so that it turns to face them.
    protected abstract string TalkRpc { get; }
    /// What using it does on this client.
    protected abstract void OnInteract();

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        // Without a network object there is no owner and no RPC, so the person stays disabled and
        // never walks or talks.
        if (_nview == null || _nview.GetZDO() == null) { enabled = false; return; }
        _nview.Register<Vector3>(TalkRpc, RPC_Talk);
        _anim = GetComponentInChildren<Animator>();
        // Root motion is off so the animator cannot move the transform; position comes only from
        // Walk, and Animate reads speed back from it.
        if (_anim != null) _anim.applyRootMotion = false;
        _lastPos = transform.position;
        _home = transform.position;
        // A random first pause keeps people spawned together from all setting off on the same
        // frame.
        _pauseUntil = Time.time + Random.Range(2f, 6f);
    }

    /// <summary>
    /// Guarded so that re-enabling cannot list a person twice in the shared crowding list.
    /// </summary>
    private void OnEnable() { if (!Live.Contains(this)) Live.Add(this); }
    private void OnDisable() { Live.Remove(this); }

    /// <summary>
    /// Only the owner moves the person; every client animates from the observed motion, so a
    /// non-owner sees walking as the synced position changes.
    /// </summary>
    private void Update()
    {
        if (_nview == null || !_nview.IsValid()) return;
        if (_nview.IsOwner()) Walk(Time.deltaTime);
        Animate(Time.deltaTime);
    }

    private void Walk(float dt)
    {
        // Settle onto the ground first; nothing moves until that succeeds.
        if (!_grounded && !SetOnGround()) return;

        var pos = transform.position;

        // Talking: stand, and face whoever is.
        if (Time.time < _talkUntil)
        {
            Face(_faceAt - pos, dt);
            return;
        }
        // A pause from reaching a target or giving up ends here before a new target is picked, so
        // picking waits a frame after the pause.
        if (Time.time < _pauseUntil) return;

        if (!_hasTarget) { PickTarget(); return; }

        var to = _target - pos;
        to.y = 0f;
        // Within 0.3 m counts as arrived; the longer 4 to 10 second rest follows, rather than the
        // 1 second after a failed step.
        if (to.magnitude < 0.3f) { _hasTarget = false; _pauseUntil = Time.time + Random.Range(4f, 10f); return; }

        var dir = to.normalized;
        if (Blocked(pos, dir)) { _hasTarget = false; _pauseUntil = Time.time + 1f; return; }

        // The step never overshoots: at 1.3 m/s and 0.02 s a frame it is 0.026 m, or the remaining
        // distance if shorter.
        var step = pos + dir * Mathf.Min(WalkSpeed * dt, to.magnitude);
        // Raycast from the current height so a step onto higher or lower ground is found; the
        // MaxStep check below then rejects cliffs and walls.
        step.y = GroundAt(step, pos.y);
        // Too steep, into the water, or too close to somebody else: give up on this target.
        if (Mathf.Abs(step.y - pos.y) > MaxStep || Underwater(step.y) || Crowded(step))
        {
            _hasTarget = false; _pauseUntil = Time.time + 1f; return;
        }
        transform.position = step;
        Face(dir, dt);
    }

    /// Puts the person on the ground once its zone is loaded: on whatever solid surface is
    /// below, or else on the terrain height. Fails while neither can be found.
    private bool SetOnGround()
    {
        var zs = ZoneSystem.instance;
        var pos = transform.position;
        if (zs == null || !zs.IsZoneLoaded(pos)) return false;

        if (_groundMask < 0)
            _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        float y;
        var hit = Physics.Raycast(pos + Vector3.up * 2f, Vector3.down, out var h, 6f, _groundMask, QueryTriggerInteraction.Ignore);
        if (hit) y = h.point.y;
        else if (!zs.GetGroundHeight(pos, out y)) return false;

        _grounded = true;
        // Only a move of more than 5 cm is applied; home and last position follow it so the first
        // frame shows no speed and wandering centres on the settled spot.
        if (Mathf.Abs(y - pos.y) > 0.05f) { transform.position = new Vector3(pos.x, y, pos.z); _lastPos = _home = transform.position; }
        return true;
    }

    private void PickTarget()
    {
        // The meadow's centre and radius, falling back to where this person started.
        if (!Sanctuary.Centre(out var centre)) centre = _home;
        // A meadow over 12 m keeps targets 8 m inside its wall, e.g. radius 30 gives 22; a smaller
        // one or none uses the fixed 8 m.
        var within = Sanctuary.Radius > 12f ? Sanctuary.Radius - Margin : Margin;
        // A few tries at a spot that is dry and not crowded, then wait a while rather than loop.
        for (var i = 0; i < 6; i++)
        {
            var a = Random.value * Mathf.PI * 2f;
            // Square root of the random value spreads targets evenly over the disc instead of
            // bunching them at the centre.
            var r = within * Mathf.Sqrt(Random.value);
            var p = new Vector3(centre.x + Mathf.Cos(a) * r, transform.position.y, centre.z + Mathf.Sin(a) * r);
            var y = GroundAt(p, transform.position.y);
            // Targets need 6 m of room, more than the 4 m kept while walking, so two people rarely
            // head for the same spot.
            if (Underwater(y) || Crowded(p, 6f)) continue;
            _target = p; _hasTarget = true;
            return;
        }
        // After six failed tries the person waits 3 seconds rather than trying every frame.
        _pauseUntil = Time.time + 3f;
    }

    /// Whether another person stands within `within` of the spot.
    private bool Crowded(Vector3 at, float within = KeepApart)
    {
        foreach (var n in Live)
            if (n != null && n != this && Utils.DistanceXZ(n.transform.position, at) < within) return true;
        return false;
    }

    private static bool Underwater(float y)
    {
        var zs = ZoneSystem.instance;
        return zs != null && y < zs.m_waterLevel + 0.3f;
    }

    private static bool Blocked(Vector3 pos, Vector3 dir)
    {
        if (_blockMask < 0)
            _blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "terrain");
        return Physics.Raycast(pos + Vector3.up, dir, 1.2f, _blockMask, QueryTriggerInteraction.Ignore);
    }

    private static float GroundAt(Vector3 p, float near)
    {
        if (_groundMask < 0)
            _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        if (Physics.Raycast(new Vector3(p.x, near + 2f, p.z), Vector3.down, out var h, 6f, _groundMask, QueryTriggerInteraction.Ignore))
            return h.point.y;
        var zs = ZoneSystem.instance;
        // With neither a hit nor terrain height it returns the given height, so the step looks
        // level.
        return zs != null && zs.GetGroundHeight(p, out var ground) ? ground : near;
    }

    private void Face(Vector3 dir, float dt)
    {
        dir.y = 0f;
        // A near-zero direction, as when the talker stands on the person, leaves rotation
        // unchanged instead of looking at a zero vector.
        if (dir.sqrMagnitude < 0.0001f) return;
        // Turns at most 240 degrees a second.
        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir), 240f * dt);
    }

    // Feeds the animator the speed read off the actual movement, smoothed.
    private void Animate(float dt)
    {
        if (_anim == null || dt <= 0f) return;
        var pos = transform.position;
        var step = pos - _lastPos;
        step.y = 0f;
        _lastPos = pos;
        // Lerp factor dt*8, capped at 1, smooths speed over about an eighth of a second; below
        // 0.05 m/s it is sent as zero to stop foot shuffle.
        _speed = Mathf.Lerp(_speed, step.magnitude / dt, Mathf.Clamp01(dt * 8f));
        _anim.SetFloat(ForwardSpeed, _speed < 0.05f ? 0f : _speed);
        _anim.SetBool(OnGround, true);
    }

    /// Tells the owner that the local player is talking to this person, so that it stands
    /// and faces them for a while.
    public void Talk()
    {
        var me = Player.m_localPlayer;
        if (me == null || _nview == null || !_nview.IsValid()) return;
        _nview.InvokeRPC(TalkRpc, me.transform.position);
    }

    private void RPC_Talk(long sender, Vector3 talkerPosition)
    {
        // Only the owner keeps talk state, since only it runs Walk.
        if (!_nview.IsOwner()) return;
        // One talker at a time; others only extend the pause.
        if (Time.time >= _talkUntil || _talker == sender || _talker == 0)
        {
            _talker = sender;
            _faceAt = talkerPosition;
        }
        _talkUntil = Time.time + TalkHold;
    }

    // Hoverable/Interactable.
    public string GetHoverName()
    {
        return LocalizationRuntime.Render(PersonName);
    }

    public float GetHoverOffset() => 0f;

    public string GetHoverText()
    {
        var text = LocalizationRuntime.Render(PersonName) + "\n<color=#C9A24D>" + LocalizationRuntime.Render(Title) + "</color>\n[<color=yellow><b>$KEY_Use</b></color>] "
            + LocalizationRuntime.Render(Verb);
        return Localization.instance == null ? text : Localization.instance.Localize(text);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only a plain press by the local player; holding the key does nothing, so the page opens
        // once.
        if (hold || user != Player.m_localPlayer) return false;
        OnInteract();
        Talk();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
