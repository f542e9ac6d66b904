/*
 * Checks the state right after start: the built-in instruments and their MIDI numbers, the four
 * channels, the demo files, the banner and the keyboard, then that key q sounds and stops.
 */
using System.IO;
using System.Linq;
using UnityEngine.UI;
using Xunit;

public class StartTest : SceneTest {
	[Fact]
	public void StartLoadsInstrumentsChannelsDemosAndBannerThenAKeySounds() {
		Assert.Equal(new[] { 1, 26, 74, 118 }, cm.instruments.Select(i => i.midinum));
		Assert.Equal(new[] { "Piano", "Guitar", "Flute", "Drum Kit" }, new[] { 0, 1, 2, 9 }.Select(c => cm.channels[c].instrument.name));
		Assert.True(File.Exists(Path.Combine(data, "silvery-moon.mid")));
		Assert.True(File.Exists(Path.Combine(data, "morning-mood.mid")));
		// Start prints exactly one banner line.
		Assert.Single(Lines("BannerView: would show"));
		Assert.True(cm.Keyboard.gameObject.activeInHierarchy);

		host.Do("key q");
		Assert.Equal(new[] { "AudioSource: play piano pitch 1 volume 0.756" }, Lines("AudioSource"));
		host.Wait(1);
		// A second later the note has stopped.
		Assert.Equal("AudioSource: stop piano", Lines("AudioSource").Last());
		host.Do("show");
		// show prints the UI texts, including the channel label.
		Assert.Contains("Work/dChannelText: 01 Piano", Lines("Work/"));
	}
}
