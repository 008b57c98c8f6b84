using UnityEngine;

namespace ClanWars.Relics;

// One relic's voice in the world. It plays the voice clip once, or, when
// there is none, a looping drone that swells in and out.
public class OdinVoice : MonoBehaviour
{
	const float Near = 12f;
	const float Far = 60f;

	float _start;
	float _until;
	AudioSource _swell;

	// Fade envelope for the movement swell, in seconds.
	const float SwellIn = 1.2f;
	const float SwellHold = 1.0f;
	const float SwellOut = 3.0f;
	const float SwellVolume = 0.45f;

	public void Play(AudioClip voice, AudioClip drone)
	{
		_start = Time.time;

		if (voice != null)
		{
			var src = Source("Voice", voice);
			src.volume = 1f;
			src.Play();
			// Half a second after the clip ends before the object is removed.
			_until = voice.length + 0.5f;
		}
		else if (drone != null)
		{
			_swell = Source("Swell", drone);
			_swell.loop = true;
			_swell.pitch = 0.8f;
			_swell.volume = 0f;
			_swell.Play();
			// The whole envelope plus 0.2s, so the volume has reached zero before destruction.
			_until = SwellIn + SwellHold + SwellOut + 0.2f;
		}
		else
		{
			Destroy(gameObject);
		}
	}

	AudioSource Source(string name, AudioClip clip)
	{
		var go = new GameObject(name);
		// A child object, so destroying the voice also stops and removes its sources.
		go.transform.SetParent(transform, false);
		var s = go.AddComponent<AudioSource>();
		s.clip = clip;
		s.playOnAwake = false;
		s.spatialBlend = 1f;
		s.rolloffMode = AudioRolloffMode.Linear;
		s.minDistance = Near;
		s.maxDistance = Far;
		s.dopplerLevel = 0f;
		s.outputAudioMixerGroup = RelicAudio.SfxGroup();
		return s;
	}

	void Update()
	{
		var age = Time.time - _start;

		if (_swell != null)
		{
			var grow = Mathf.Clamp01(age / SwellIn);
			// Falls from 1 to 0 over SwellOut after the fade-in and hold: 1.0 at 2.2s, 0 at 5.2s.
			var out01 = 1f - Mathf.Clamp01((age - SwellIn - SwellHold) / SwellOut);
			// Squared fade-in gives a soft start; the peak volume is 0.45.
			_swell.volume = SwellVolume * grow * grow * out01;
		}

		if (age > _until)
			Destroy(gameObject);
	}
}
