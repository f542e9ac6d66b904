using UnityEngine;

// Sounds one note of an instrument through the AudioSource beside it.
public class PlayNote : MonoBehaviour {
	public Note note;
	public Instrument instrument;
	public Channel channel;

	AudioSource source;
	float loudness;
	float playTime;
	float fading;
	bool released;

	void Awake() {
		source = GetComponent<AudioSource>();
	}

	void Start() {
		Instrument.Sample sample = instrument.GetSample(note.semitone);
		loudness = channel.volume * note.strength / 127f;
		source.clip = sample.clip;
		source.pitch = Mathf.Pow(2f, (note.semitone - sample.reftone) / 12f);
		source.volume = loudness;
		source.Play();
	}

	void Update() {
		playTime += Time.deltaTime;
		if (playTime >= instrument.maxTime) {
			StopNote(true);
		} else if (released) {
			if (playTime >= instrument.minTime) {
				fading += Time.deltaTime;
				source.volume = loudness * (1f - fading / instrument.fadeTime);
				if (fading >= instrument.fadeTime) {
					StopNote(true);
				}
			}
		} else if (note.duration > 0 && playTime >= Mathf.Max(note.duration * ChannelManager.ticktime, instrument.minTime)) {
			StopNote(true);
		}
	}

	// At once for the same key struck again; else a fade-out once the note has sounded minTime.
	public void StopNote(bool now) {
		if (now) {
			source.Stop();
			Destroy(gameObject);
		} else {
			released = true;
		}
	}
}
