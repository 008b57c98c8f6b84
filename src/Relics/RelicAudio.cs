using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace ClanWars.Relics;

// Voices load from files through UnityWebRequests. The hum, the roar and the
// impact are synthesised; without an audio device every clip stays null.
public static class RelicAudio
{
	/// <summary>
	/// Keys are relic keys or "*" for the shared voice, and case is ignored so "Odin_X" and
	/// "odin_x" reach the same entry.
	/// </summary>
	static readonly Dictionary<string, AudioClip> Voices = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Read through reflection because the field is not public; a null field or a null instance
	/// makes AmbientGroup return null.
	/// </summary>
	static readonly FieldInfo AudioManInstance = AccessTools.Field(typeof(AudioMan), "m_instance");
	const string Shared = "*";
	static AudioClip _hum;
	static bool _loading;
	static bool _loaded;
	static AudioMixerGroup _sfx;
	static bool _sfxSearched;
	static AudioClip _whoosh;
	static AudioClip _boom;

	public static bool HasAudio => SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

	// A very low-pitched drone for movement swells.
	public static AudioClip Hum()
	{
		// With no audio device the cache stays null, so every call returns null and nothing is
		// synthesised.
		if (_hum != null || !HasAudio)
			return _hum;
		const int n = 44100 * 8; // eight seconds; loops
		var data = new float[n];
		// Sub-bass and a second, slightly sharp fundamental beat against
		// each other. FM wobble and a slow swell keep it from droning.
		var partials = new[] {
			new Vector3(55f, 0.30f, 0.0f),
			new Vector3(110f, 0.50f, 0.0f),
			new Vector3(110.250f, 0.35f, 0.40f),
			new Vector3(165f, 0.24f, 0.60f),
			new Vector3(164.875f, 0.18f, 0.60f),
			new Vector3(220f, 0.14f, 0.90f),
			new Vector3(277.125f, 0.05f, 1.20f),
			new Vector3(330f, 0.05f, 1.20f)
		};
		float peak = 0f;
		for (var i = 0; i < n; i++)
		{
			var t = i / 44100.0;
			// One cycle every four seconds, so the eight-second buffer holds exactly two cycles
			// and loops without a jump in the FM.
			var modulator = Math.Sin(2.0 * Math.PI * t / 4);
			double sample = 0;
			foreach (var p in partials)
				sample += p.y * Math.Sin(2.0 * Math.PI * p.x * t + p.z * modulator);
			// Half-hertz swell: 0.5 to 1.0 over the first second, then back, giving four whole
			// cycles in eight seconds.
			var swell = 0.75 + 0.25 * Math.Sin(Math.PI * t);
			var wobble = 1.0 + 0.10 * Math.Sin(2.0 * Math.PI * 3.5 * t);
			var v = (float)(sample * swell * wobble);
			data[i] = v;
			peak = Mathf.Max(peak, Mathf.Abs(v));
		}
		// Scales the loudest sample to 0.9; an all-zero buffer keeps gain 1 so there is no
		// division by zero.
		var gain = peak > 0f ? 0.9f / peak : 1f;
		for (var i = 0; i < n; i++)
			data[i] *= gain;
		_hum = AudioClip.Create("OdinHum", n, 1, 44100, false);
		_hum.SetData(data, 0);
		return _hum;
	}

	// A fiery roar: a turbulent rush that swells in over 3.5s and then fades
	// out quickly. Noise shaped by two one-poles (fast bed, slow roar) with a
	// quiet crackle on top.
	public static AudioClip Whoosh()
	{
		if (_whoosh != null || !HasAudio)
			return _whoosh;
		const float seconds = 3.5f;
		// 3.5s build plus one second of tail: 44100 * 4.5 = 198450 samples.
		var n = (int)(44100 * (seconds + 1.0f)); // a second of tail
		var data = new float[n];
		// A fixed seed makes the noise, and so the clip, the same on every run.
		var rng = new System.Random(7);
		float fast = 0f, slow = 0f;
		for (var i = 0; i < n; i++)
		{
			var t = i / 44100f;
			// Builds up, then fades out over 0.3s.
			float swell = Mathf.Clamp01(t / seconds);
			// Squaring makes the build start slowly and rush near the end, e.g. half-way in gives
			// 0.25.
			swell = swell * swell;
			var noise = (float)(rng.NextDouble() * 2.0 - 1.0);
			// The one-pole coefficient rises from 0.015 to 0.2, so the bed brightens as the swell
			// grows.
			fast += Mathf.Lerp(0.015f, 0.200f, swell) * (noise - fast); // hot burn
			slow += 0.010f * (noise - slow);                            // roar
			var crackle = Mathf.Sin(2f * Mathf.PI * 38f * t + 3f * Mathf.Sin(2f * Mathf.PI * 0.7f * t));
			// The fade reaches zero 0.3s after the build ends; the remaining 0.7s of tail is
			// silence.
			var fade = t > seconds ? Mathf.Clamp01(1f - (t - seconds) / 0.3f) : 1f;
			data[i] = ((fast * 2.2f) + (slow * 3.0f) + (crackle * 0.25f * swell)) * (0.15f + 0.85f * swell) * fade;
		}
		Normalise(data, 0.8f);
		_whoosh = AudioClip.Create("OdinMeteorRoar", n, 1, 44100, false);
		_whoosh.SetData(data, 0);
		return _whoosh;
	}

	// The impact of burning rock: a short crack, a rumbling tail, then a deep
	// fade of low gusting wind. No high tones.
	public static AudioClip Boom()
	{
		if (_boom != null || !HasAudio)
			return _boom;
		const int n = 44100 * 5; // five seconds
		var data = new float[n];
		// A fixed seed, different from the roar's, so the impact is reproducible.
		var rng = new System.Random(11);
		float layer = 0f, deep = 0f;
		double phase = 0;
		for (var i = 0; i < n; i++)
		{
			var t = i / 44100f;
			var noise = (float)(rng.NextDouble() * 2.0 - 1.0);
			// Crack: raw noise, heavily decayed.
			var crack = noise * Mathf.Exp(-t / 0.012f);
			// Rumble: noise through a one-pole that darkens as it rings out.
			layer += Mathf.Lerp(0.22f, 0.010f, Mathf.Clamp01(t / 1.2f)) * (noise - layer);
			var rumble = layer * 2.5f * Mathf.Exp(-t / 0.8f);
			// Sub after the crack, dying over a few seconds.
			var sub = Mathf.Lerp(70f, 26f, Mathf.Clamp01(t / 1.5f));
			// Phase is accumulated rather than computed from t, so the 70 to 26 Hz glide has no
			// clicks.
			phase += 2.0 * Math.PI * sub / 44100.0;
			var s = (float)Math.Sin(phase) * Mathf.Exp(-t / 1.3f);
			// Long tail of deep wind so the last moments still have body.
			deep += 0.006f * (noise - deep);
			var wind = deep * 6f * Mathf.Exp(-t / 2.2f);

			data[i] = (crack * 0.9f) + rumble + (s * 0.9f) + wind;
		}
		Normalise(data, 0.95f);
		_boom = AudioClip.Create("OdinMeteorImpact", n, 1, 44100, false);
		_boom.SetData(data, 0);
		return _boom;
	}

	/// <summary>
	/// Scales the buffer so its largest absolute sample equals peak; a silent buffer is left as is.
	/// </summary>
	static void Normalise(float[] data, float peak)
	{
		float p = 0f;
		foreach (var v in data) p = Mathf.Max(p, Mathf.Abs(v));
		if (p <= 0f) return;
		for (var i = 0; i < data.Length; i++) data[i] *= peak / p;
	}

	// Every relic sound goes through the game's SFX mixer group, which is the
	// "Sfx" slider in Options. The group is found by looking at a game SFX prefab.
	public static AudioSource Source3D(GameObject on, AudioClip clip, float near, float far, float volume)
	{
		if (clip == null || on == null)
			return null;
		var s = on.AddComponent<AudioSource>();
		s.clip = clip;
		s.playOnAwake = false;
		s.spatialBlend = 1f;
		s.rolloffMode = AudioRolloffMode.Linear;
		s.minDistance = near;
		s.maxDistance = far;
		s.volume = volume;
		s.dopplerLevel = 0f;
		s.outputAudioMixerGroup = SfxGroup();
		return s;
	}


	// The ambient mixer group, which is how the game normally plays music
	// (AudioMan.m_ambientMixer, used for its music AudioSources).
	public static AudioMixerGroup AmbientGroup()
	{
		var a = AudioManInstance?.GetValue(null) as AudioMan;
		return a != null ? a.m_ambientMixer : null;
	}

	public static AudioMixerGroup SfxGroup()
	{
		// The prefab scan runs at most once per session even if no group is found; Shutdown clears
		// the flag to allow another try.
		if (_sfx == null && !_sfxSearched && ZNetScene.instance != null)
		{
			_sfxSearched = true;
			foreach (var prefab in ZNetScene.instance.m_prefabs)
			{
				if (prefab == null || prefab.GetComponent<ZSFX>() == null)
					continue;
				var src = prefab.GetComponentInChildren<AudioSource>(true);
				if (src != null && src.outputAudioMixerGroup != null)
				{
					_sfx = src.outputAudioMixerGroup;
					break;
				}
			}
		}

		// Falls back to the ambient group, which may itself be null.
		return _sfx != null ? _sfx : AmbientGroup();
	}

	// Voice files named Odin or Odin_<relic key> are loaded once from the folder.
	public static void LoadVoices(MonoBehaviour runner, string folder)
	{
		// Only one load per session; a failed scan leaves _loaded false, so a later call can try
		// again.
		if (_loading || _loaded || !HasAudio || runner == null || string.IsNullOrEmpty(folder))
			return;
		_loading = true;
		runner.StartCoroutine(LoadAll(folder));
	}

	static IEnumerator LoadAll(string folder)
	{
		var completed = false;
		try
		{
			string[] found;
			try
			{
				found = Directory.Exists(folder)
					? Directory.GetFiles(folder, "Odin*.*", SearchOption.AllDirectories)
					: Array.Empty<string>();
			}
			catch (Exception ex)
			{
				Log.Warn(LocalizationRuntime.Diagnostic("diagnostic.relic.audio_scan_failed", new Dictionary<string, string>
				{
					["folder"] = folder,
					["detail"] = ex.Message
				}));
				// Leaves through finally, which clears _loading without setting _loaded.
				yield break;
			}

			var candidates = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
			foreach (var path in found)
			{
				if (TypeOf(path) == AudioType.UNKNOWN)
					continue;

				var name = Path.GetFileNameWithoutExtension(path);
				var voiceKey = Shared;
				// "Odin_" with nothing after it is not taken as a relic key; it falls through to
				// the plain-name check and is skipped.
				if (name.Length > 5 && name.StartsWith("Odin_", StringComparison.OrdinalIgnoreCase))
				{
					RelicDef def = RelicDef.ByKey(name.Substring(5));
					// The canonical key from the definition is stored, not the file's spelling.
					if (def != null) voiceKey = def.Key;
					else
					{
						Log.Warn(LocalizationRuntime.Diagnostic("diagnostic.relic.audio_unknown", new Dictionary<string, string>
						{
							["file"] = Path.GetFileName(path),
							["key"] = name.Substring(5)
						}));
						continue;
					}
				}
				else if (!string.Equals(name, "Odin", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}

				if (!candidates.TryGetValue(voiceKey, out var paths))
					candidates[voiceKey] = paths = new List<string>();
				paths.Add(path);
			}

			foreach (var candidate in candidates)
			{
				var key = candidate.Key;
				// mp3 is tried first, then ogg, then wav; the loop stops after the first file that
				// loads, so one clip per key.
				foreach (var path in candidate.Value.OrderBy(p => Preference(p)))
				{
					var type = TypeOf(path);
					var name = Path.GetFileNameWithoutExtension(path);

					AudioClip clip = null;
					using (var req = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
					{
						yield return req.SendWebRequest();
						if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
						{
							Log.Warn(LocalizationRuntime.Diagnostic("diagnostic.relic.audio_load_failed", new Dictionary<string, string>
							{
								["file"] = Path.GetFileName(path),
								["detail"] = req.error
							}));
							// A failed file falls through to the next format for the same key.
							continue;
						}
						clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(req);
					}
					// Zero-length clips are discarded so a broken file does not hide a usable one
					// in another format.
					if (clip != null && clip.length <= 0f)
					{
						UnityEngine.Object.Destroy(clip);
						clip = null;
					}
					if (clip == null)
						continue;
					clip.name = name;
					// Replacing a clip destroys the earlier one unless it is the same object, so
					// no clip is leaked.
					if (Voices.TryGetValue(key, out var old) && old != null && old != clip)
						UnityEngine.Object.Destroy(old);
					Voices[key] = clip;
					var seconds = LocalizationRuntime.Diagnostic("ui.format.seconds", new Dictionary<string, string>
					{
						["number"] = clip.length.ToString("0.0", CultureInfo.InvariantCulture)
					});
					Log.Debug(LocalizationRuntime.Diagnostic("diagnostic.relic.audio_loaded", new Dictionary<string, string>
					{
						["file"] = Path.GetFileName(path),
						["duration"] = seconds
					}));
					break;
				}
			}

			if (Voices.Count == 0)
				Log.Info(LocalizationRuntime.Diagnostic("diagnostic.relic.audio_missing"));
			else
				Log.Info("Relic voices loaded: " + Voices.Count + ".");

			// Set only when the whole scan ran; an exception or early exit leaves the loader ready
			// to retry.
			completed = true;
		}
		finally
		{
			_loading = false;
			if (completed)
				_loaded = true;
		}
	}

	// Removes playing voices and releases every clip so a later session
	// starts from scratch.
	public static void Shutdown()
	{
		// Voices are destroyed first so no live AudioSource still points at a clip about to be
		// destroyed.
		foreach (var voice in UnityEngine.Object.FindObjectsOfType<OdinVoice>())
		{
			if (voice != null) UnityEngine.Object.Destroy(voice.gameObject);
		}
		// A set so a clip held under several keys is destroyed only once.
		var clips = new HashSet<AudioClip>(Voices.Values);
		if (_hum != null) clips.Add(_hum);
		if (_whoosh != null) clips.Add(_whoosh);
		if (_boom != null) clips.Add(_boom);
		foreach (var clip in clips)
		{
			if (clip != null) UnityEngine.Object.Destroy(clip);
		}
		Voices.Clear();
		_hum = null;
		_whoosh = null;
		_boom = null;
		_loading = false;
		_loaded = false;
		_sfx = null;
		_sfxSearched = false;
	}

	static AudioType TypeOf(string path)
	{
		switch (Path.GetExtension(path).ToLowerInvariant())
		{
			case ".ogg": return AudioType.OGGVORBIS;
			case ".wav": return AudioType.WAV;
			case ".mp3": return AudioType.MPEG;
			default: return AudioType.UNKNOWN;
		}
	}

	// Keeps one clip per voice when a folder holds the same voice in several formats.
	static int Preference(string path)
	{
		switch (Path.GetExtension(path).ToLowerInvariant())
		{
			case ".mp3": return 0;
			case ".ogg": return 1;
			default: return 2;
		}
	}

	// Plays a voice.
	public static void PlayVoice(string key, Vector3 at)
	{
		if (!HasAudio)
			return;
		var def = RelicDef.ByKey(key);
		if (def == null)
			return;
		// Falls back to the shared "*" voice; with neither, the drone is used instead.
		if (!Voices.TryGetValue(def.Key, out var clip))
			Voices.TryGetValue(Shared, out clip);
		var go = new GameObject("OdinVoice_" + def.Key);
		go.transform.position = at + Vector3.up * 1.5f;
		var d = go.AddComponent<OdinVoice>();
		// The hum is built only when no voice exists, and may still be null without audio;
		// OdinVoice then destroys itself.
		d.Play(clip, clip == null ? Hum() : null);
	}
}
