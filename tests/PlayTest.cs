/*
 * Tests playing notes from the computer keys and the on-screen keys, recording, playback and the
 * channel model, using the AudioSource lines the program prints. UntilStop times a sound by
 * running frames until the next stop line appears. Volume is strength over 127 times the channel's
 * volume: strength 96 gives 0.756, 127 gives 1, and a channel at 0.5 halves either. Pitch is a
 * rate against the instrument's reference tone that doubles with each octave.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PlayTest : SceneTest {
	[Fact]
	public void ComputerKeysPlayTheChannelAsLongAsHeldThenFade() {
		// z sounds an octave below q, at pitch 0.5.
		Engine.Press("z");
		Assert.InRange(UntilStop(), 4f, 4.1f); // a held note sounds until maxTime
		Engine.Release("z");
		Engine.Press("q");
		host.Wait(1);
		Engine.Release("q");
		Assert.InRange(UntilStop(), 0.5f, 0.55f); // the release fades over fadeTime
		Engine.Press("q");
		host.Wait(0.3f);
		Engine.Press(","); // also 60: the same key struck again cuts the old note at once
		host.Wait(0.1f);
		Engine.Release("q");
		// Three steps from channel 0 pass channels 1 and 2 and reach the drum channel, where
		// Keypad0 plays the kick.
		host.Do("ChangeChannel 3");
		host.Do("key Keypad0");
		Assert.Equal(new[] { "AudioSource: play piano pitch 0.5 volume 0.756", "AudioSource: stop piano",
			"AudioSource: play piano pitch 1 volume 0.756", "AudioSource: stop piano",
			"AudioSource: play piano pitch 1 volume 0.756", "AudioSource: stop piano",
			"AudioSource: play piano pitch 1 volume 0.756", "AudioSource: play kick pitch 1 volume 0.756" },
			Lines("AudioSource"));
	}

	[Fact]
	public void OnScreenKeysAndDragsPlayTheKeys() {
		// Entering a key with no press or drag plays nothing, so only 60, 62 and 64 sound.
		host.Do("EnterNote 50");
		host.Do("StartNote 60");
		host.Do("StopNote 60");
		host.Do("StartDrag");
		host.Do("EnterNote 62");
		host.Do("ExitNote 62");
		host.Do("EnterNote 64");
		host.Do("StopDrag");
		host.Wait(1);
		Assert.Equal(new[] { "play piano pitch 1", "play piano pitch 1.122", "play piano pitch 1.26" },
			Lines("AudioSource: play").Select(l => l.Substring(13, l.IndexOf(" volume") - 13)));
		Assert.Equal(3, Lines("AudioSource: stop").Length);
	}

	[Fact]
	public void RecordedNotesEnterTheChannelAndPlayBackPastTheOldEnd() {
		// The first StartRec turns recording on, and the second, after the key, turns it off.
		host.Do("StartRec RecButton");
		host.Wait(1);
		int at = cm.tick;
		host.Do("key w 0.5");
		host.Do("StartRec RecButton");
		Note n = Assert.Single(cm.channels[0].queuedNotes);
		Assert.Equal(62, n.semitone);
		Assert.InRange(n.start, at, at + 2);
		// At 100 bpm a tick lasts 60 / 100 / 32 = 0.01875 s, so the 0.5 s hold is about 26.7
		// ticks.
		Assert.InRange(n.duration, 26, 27);
		host.Do("set beatScroll 0");
		host.Do("SetBeatPos");
		// Moving the position makes lasttick the song's end, which is the recorded note's end.
		Assert.Equal(n.start + n.duration, cm.lasttick);
		// Clearing the output leaves only the lines from playback.
		Forget();
		host.Do("Play PlayButton");
		host.Wait(1.5f);
		Assert.Equal(new[] { "AudioSource: play piano pitch 1.122 volume 0.756" }, Lines("AudioSource: play"));
	}

	[Fact]
	public void PlayPlaysEveryChannelOnceFromTheTickThenStops() {
		cm.channels[0].AddNote(new Note(60, 16, 0, 96));
		cm.channels[0].AddNote(new Note(64, 16, 32, 127));
		cm.channels[1].AddNote(new Note(48, 16, 32, 127));
		cm.channels[1].volume = 0.5f;
		host.Wait(0.1f);
		host.Do("Play PlayButton");
		// lasttick is the latest note end, 32 + 16.
		Assert.Equal(48, cm.lasttick);
		host.Wait(0.7f);
		Assert.Equal("001", cm.beatText.text);
		// The scroll value is the tick divided by lasttick.
		Assert.Equal(cm.tick / 48f, cm.beatScroll.value);
		host.Wait(0.5f);
		// By now playback has passed tick 48 and gone back to 0.
		Assert.Equal(0, cm.tick);
		// Channel 1's Guitar note 48 sounds an octave low at volume 0.5: strength 127 gives 1, and
		// the channel halves it.
		Assert.Equal(new[] { "AudioSource: play piano pitch 1 volume 0.756", "AudioSource: stop piano",
			"AudioSource: play piano pitch 1.26 volume 1", "AudioSource: play guitar pitch 0.5 volume 0.5",
			"AudioSource: stop piano", "AudioSource: stop guitar" }, Lines("AudioSource"));
		host.Do("Play PlayButton");
		host.Wait(0.2f);
		// The second Play stops playback, and the tick stays where it stopped.
		host.Do("Play PlayButton");
		int stopped = cm.tick;
		host.Wait(0.2f);
		Assert.Equal(stopped, cm.tick);
		host.Do("set beatScroll 0.5");
		host.Do("SetBeatPos");
		// 0.5 of lasttick 48 is tick 24.
		Assert.Equal(24, cm.tick);
	}

	[Fact]
	public void ChangeBPMSetsTempoTextAndTickLength() {
		// ChangeBPM adds to the tempo: 100 + 10 = 110.
		host.Do("ChangeBPM 10");
		Assert.Equal("110 bpm", cm.bpmText.text);
		// At 32 ticks a beat, a tick lasts 60 / 110 / 32 seconds.
		Assert.Equal(60f / 110 / 32, ChannelManager.ticktime, 6);
		host.Do("ChangeBPM -200");
		// 110 - 200 would be negative, so the tempo stops at 1.
		Assert.Equal("001 bpm", cm.bpmText.text);
	}

	[Fact]
	public void ChangeChannelStepsThroughTheChannelsAndShowsDrumPadsForADrumKit() {
		// Steps go over the used channels 0, 1, 2 and 9, shown counting from 1, and the last step
		// stays on channel 10.
		foreach (string expected in new[] { "02 Guitar", "03 Flute", "10 Drum Kit", "10 Drum Kit" }) {
			host.Do("ChangeChannel 1");
			Assert.Equal(expected, cm.dChannelText.text);
		}
		Assert.True(cm.Drumkit.gameObject.activeInHierarchy);
		Assert.False(cm.Keyboard.gameObject.activeInHierarchy);
		Assert.Equal(Scene.drumPads, ChannelManager.uiKeys.Keys);
		host.Do("ChangeChannel -1");
		Assert.Equal("03 Flute", cm.dChannelText.text);
		Assert.True(cm.Keyboard.gameObject.activeInHierarchy);
		// The keyboard comes back with its 29 keys in place of the drum pads.
		Assert.Equal(29, ChannelManager.uiKeys.Count);
	}

	[Fact]
	public void ClearToEndRemovesTheChannelsNotesFromTheTickOn() {
		foreach (int start in new[] { 0, 32, 64 }) {
			cm.channels[0].AddNote(new Note(60, 16, start, 96));
		}
		cm.channels[1].AddNote(new Note(60, 16, 64, 96));
		// The position falls after the first note and no later than 32, so channel 0's notes at 32
		// and 64 go and channel 1 is untouched.
		host.Do("set beatScroll 0.4");
		host.Do("SetBeatPos");
		host.Do("ClearToEnd");
		Assert.Equal(new[] { 0 }, cm.channels[0].queuedNotes.Select(n => n.start));
		Assert.Single(cm.channels[1].queuedNotes);
	}

	[Fact]
	public void SongOverviewShowsEachChannelsNotes() {
		Note last = new Note(60, 32, 32, 96);
		cm.channels[0].AddNote(new Note(60, 32, 0, 96));
		cm.channels[0].AddNote(last);
		cm.channels[9].AddNote(new Note(65, 8, 0, 96));
		host.Wait(0.1f);
		Assert.Equal(2, cm.songView.Find("0").Cast<Transform>().Count());
		Assert.Single(cm.songView.Find("9"));
		// The last of channel 0's marks is the 32-tick note at 32, drawn at x 400 and 400 wide, so
		// 12.5 units a tick.
		RectTransform mark = (RectTransform)cm.songView.Find("0").Cast<Transform>().Last();
		Assert.Equal(400, mark.localPosition.x);
		Assert.Equal(400, mark.sizeDelta.x);
		cm.channels[0].RemoveNote(last);
		host.Wait(0.1f);
		// Removing the note drops its mark after the next frame.
		Assert.Single(cm.songView.Find("0"));
	}

	[Fact]
	public void ChannelGivesTheNotesInARangeAndSoundsEachOnceFromItsPosition() {
		Channel c = cm.channels[1];
		Note a = new Note(60, 16, 0, 96), b = new Note(62, 16, 16, 96), d = new Note(64, 8, 40, 96);
		c.AddNote(d);
		c.AddNote(a);
		c.AddNote(b);
		// queuedNotes is ordered by start, whatever the order of the AddNote calls.
		Assert.Equal(new[] { a, b, d }, c.queuedNotes);
		// GetRange takes the notes that overlap the range, excluding its ends: b ending at 32 and
		// d starting at 40 both miss 32..40, while d, running from 40 to 48, meets 47..60.
		Assert.Equal(new[] { a, b }, c.GetRange(10, 20));
		Assert.Empty(c.GetRange(32, 40));
		Assert.Equal(new[] { d }, c.GetRange(47, 60));
		Assert.Equal(48, c.GetLastBeat());
		// From position 16, Play(20) sounds b only once though called twice, a is skipped because
		// it started earlier, and Play(40) adds d.
		c.SetPosition(16);
		c.Play(20);
		c.Play(20);
		c.Play(40);
		host.Wait(0.1f);
		Assert.Equal(new[] { "AudioSource: play guitar pitch 1.122 volume 0.756", "AudioSource: play guitar pitch 1.26 volume 0.756" },
			Lines("AudioSource: play"));
		c.SetPosition(16);
		// ClearToEnd from 16 removes b and d.
		c.ClearToEnd();
		Assert.Equal(new[] { a }, c.queuedNotes);
	}

	[Fact]
	public void PlayNoteSoundsAtItsPitchAndLevelForItsDurationWithinMinAndMaxTime() {
		cm.channels[2].volume = 0.5f;
		// Flute's reference tone is 72, so 60 plays at pitch 0.5, 84 at 2 and 72 at 1. Strength
		// 127 at channel volume 0.5 gives 0.5.
		cm.PlayIt(new Note(60, 16, 0, 127), 2);
		Assert.InRange(UntilStop(), 0.3f, 0.34f); // 16 ticks at 100 bpm
		cm.PlayIt(new Note(84, 1, 0, 127), 2);
		Assert.InRange(UntilStop(), 0.2f, 0.24f); // at least minTime
		cm.PlayIt(new Note(72, 1000, 0, 127), 2);
		Assert.InRange(UntilStop(), 4f, 4.04f); // at most maxTime
		// MakeNote plays at the keyboard's strength, so this note gets 0.378, half of 0.756.
		cm.MakeNote(72, 2);
		host.Wait(0.1f);
		cm.EndNote(72, 2);
		Assert.InRange(UntilStop(), 0.56f, 0.62f); // released early: minTime, then the fade
		Assert.Equal(new[] { "pitch 0.5 volume 0.5", "pitch 2 volume 0.5", "pitch 1 volume 0.5", "pitch 1 volume 0.378" },
			Lines("AudioSource: play flute").Select(l => l.Substring(24)));
	}
}
