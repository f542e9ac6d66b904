/*
 * Tests MIDI saving and loading by running the file browser commands through the host and then
 * comparing channel contents. Through names a file, confirms it and waits one short step, so the
 * save or load has run before the asserts. Song turns every channel, in channel order, into its
 * number, its instrument name and a "semitone@start+duration/strength" list, so a whole song
 * compares in one Assert.Equal. The round-trip test takes the Song snapshot after saving and
 * changes the tempo and an instrument before reloading, so only the file can bring them back.
 */
using System.IO;
using System.Linq;
using Xunit;

public class MidiTest : SceneTest {
	void Through(string song, string path) {
		host.Do(song);
		host.Do("set fileInput " + path);
		host.Do("ManualSet");
		host.Do("SetFileName");
		host.Wait(0.1f);
	}

	object Song() => cm.channels.OrderBy(c => c.Key).Select(c => (c.Key, c.Value.instrument.name,
		string.Join(" ", c.Value.queuedNotes.Select(n => $"{n.semitone}@{n.start}+{n.duration}/{n.strength}")))).ToArray();

	[Fact]
	public void ASavedSongLoadsBackWithItsNotesInstrumentsTempoAndDrums() {
		// Twelve 8-tick notes on pitch 60, each starting where the last one ends, so an end and a
		// start share a tick.
		for (int i = 0; i < 12; i++) {
			cm.channels[0].AddNote(new Note(60, 8, i * 8, 96)); // back to back on one pitch
		}
		cm.channels[0].AddNote(new Note(62, 16, 60000, 100)); // a delta over 16383 ticks after the rest
		// Pitches cycle from 40 to 79, each note 4 ticks long and starting where the one before
		// ends.
		for (int i = 0; i < 8300; i++) {
			cm.channels[1].AddNote(new Note(40 + i % 40, 4, i * 4, 80)); // a track over 65535 bytes
		}
		// Channel 1 takes instruments[2], Flute, which the file must carry back.
		cm.ChangeInstrument(1, 2);
		cm.channels[9].AddNote(new Note(72, 8, 0, 96));
		cm.channels[9].AddNote(new Note(65, 8, 8, 96));
		// 100 + 20 gives the 120 bpm that is written.
		host.Do("ChangeBPM 20");
		string path = Path.Combine(data, "song.mid");
		Through("SaveSong", path);
		object saved = Song();
		// The tempo drops to 90 and channel 1 goes back to Piano, so the asserts below pass only
		// if the load restores both.
		host.Do("ChangeBPM -30");
		cm.ChangeInstrument(1, 0);
		Through("LoadSong", path);
		Assert.Equal(120, ChannelManager.bpm);
		Assert.Equal(saved, Song());
	}

	[Fact]
	public void ALoadedFileSkipsSysExKeepsRunningStatusAndTakesTempoProgramsAndDrums() {
		byte[] track = {
			0x00, 0xF0, 0x05, 0x7E, 0x7F, 0x09, 0x01, 0xF7, // a GM reset
			0x00, 0xFF, 0x51, 0x03, 0x07, 0xA1, 0x20, // 500000 microseconds a quarter
			0x00, 0xC1, 0x4A, // channel 2: program 74
			0x00, 0xB0, 0x79, 0x00, 0x00, 0x00, 0x00, // controllers 121 and 0, the second by running status
			0x00, 0x90, 0x3C, 0x60, 0x60, 0x3C, 0x00, // a quarter note, ended by running status and velocity 0
			0x00, 0x91, 0x40, 0x50, 0x30, 0x81, 0x40, 0x40,
			0x00, 0x99, 0x26, 0x64, 0x18, 0x89, 0x26, 0x00, // channel 10: snare key 38
			0x00, 0xFF, 0x2F, 0x00 };
		// The track length is written as a single byte, so the track above must stay under 256
		// bytes.
		byte[] head = { 0x4D, 0x54, 0x68, 0x64, 0, 0, 0, 6, 0, 0, 0, 1, 0, 0x60, 0x4D, 0x54, 0x72, 0x6B, 0, 0, 0, (byte)track.Length };
		string path = Path.Combine(data, "made.mid");
		File.WriteAllBytes(path, head.Concat(track).ToArray());
		Through("LoadSong", path);
		Assert.Equal(120, ChannelManager.bpm);
		// Key 1 is the file's channel 2, so program 74 makes it Flute. Key 2 keeps its starting
		// Flute with no notes. The drum note lands on key 9.
		Assert.Equal(new object[] { (0, "Piano", "60@0+32/96"), (1, "Flute", "64@32+16/80"), (2, "Flute", ""), (9, "Drum Kit", "72@48+8/100") }, Song());
	}

	[Fact]
	public void AFileThatIsNotMidiLoadsNothingAndTheSongStays() {
		cm.channels[0].AddNote(new Note(60, 16, 0, 96));
		string path = Path.Combine(data, "text.mid");
		File.WriteAllText(path, "This is a text, not a song.");
		// The text has no MIDI header, so the load must be refused and the note added above must
		// survive.
		Through("LoadSong", path);
		Assert.Single(cm.channels[0].queuedNotes);
	}

	[Fact]
	public void TheDemosLoad() {
		// The demos are present in the data folder after start. The counts below are for channels
		// 0, 1, 2 and 9, in that order.
		Through("LoadSong", Path.Combine(data, "silvery-moon.mid"));
		Assert.Equal(100, ChannelManager.bpm);
		Assert.Equal(new[] { 13, 12, 0, 32 }, cm.channels.OrderBy(c => c.Key).Select(c => c.Value.queuedNotes.Count));
		Through("LoadSong", Path.Combine(data, "morning-mood.mid"));
		Assert.Equal(60, ChannelManager.bpm);
		Assert.Equal(new[] { 12, 0, 22, 0 }, cm.channels.OrderBy(c => c.Key).Select(c => c.Value.queuedNotes.Count));
		Assert.Equal("Flute", cm.channels[2].instrument.name);
	}
}
