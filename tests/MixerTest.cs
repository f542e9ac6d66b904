/*
 * Tests the mixer and instrument panels reached from the options menu. Row reads a text under one
 * of the mixer's RowN objects, and Listed reads one named text from every entry of a list, in list
 * order. Open clicks the options button and then the panel command, the order the menu needs. The
 * tests cover the fifteen rows, adding and removing channels with and without forcePlus, stepping
 * instruments, and a level that later shows in the played volume. They also cover renaming an
 * instrument and changing its MIDI number, and an instruments.xml that replaces the built-in list.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MixerTest : SceneTest {
	string Row(int row, string path) => Get<Text>($"Row{row}/{path}").text;
	string[] Listed(string list, string text) => host.Find(list).transform.Cast<Transform>().Select(t => t.Find(text).GetComponent<Text>().text).ToArray();

	void Open(string panel) {
		host.Do("ClickOptions OptionsButton");
		host.Do(panel);
	}

	[Fact]
	public void OpenMixerShowsTheChannelsAndTheFreeRows() {
		cm.channels[2].volume = 0.25f;
		Open("OpenMixer");
		int[] used = { 0, 1, 2, 9 };
		// Rows 0 to 14: the used channels offer DEL, the rest offer ADD and show their mask.
		Assert.Equal(Enumerable.Range(0, 15).Select(i => used.Contains(i) ? "DEL" : "ADD"), Enumerable.Range(0, 15).Select(i => Row(i, "Active/Text")));
		Assert.Equal(Enumerable.Range(0, 15).Select(i => !used.Contains(i)), Enumerable.Range(0, 15).Select(i => host.Find($"Row{i}/Mask").activeSelf));
		Assert.Equal(new[] { "Piano", "Guitar", "Flute", "Drum Kit" }, used.Select(i => Row(i, "In/InsText")));
		Assert.Equal(0.25f, Get<Slider>("Row2/Slider").value);
	}

	[Fact]
	public void ActivatorAddsAndRemovesChannelsAndTheLiteVersionStopsPastTheThird() {
		Open("OpenMixer");
		// The first toggle removes channel 2 and the second adds it back with Guitar, not the
		// Flute it had before.
		host.Do("Activator 2");
		Assert.False(cm.channels.ContainsKey(2));
		Assert.Equal("ADD", Row(2, "Active/Text"));
		host.Do("Activator 2");
		Assert.Equal("Guitar", cm.channels[2].instrument.name);
		Assert.Equal("DEL", Row(2, "Active/Text"));
		// Channel 0 is still present after its activator.
		host.Do("Activator 0");
		Assert.True(cm.channels.ContainsKey(0));
		// With channels 0, 1, 2 and 9 in use, the lite version shows the modal instead of adding
		// channel 3.
		host.Do("Activator 3");
		Assert.True(cm.modal.gameObject.activeInHierarchy);
		Assert.False(cm.channels.ContainsKey(3));
		Assert.Equal("ADD", Row(3, "Active/Text"));
	}

	[Fact]
	public void ThePlusVersionAddsChannelsPastTheThird() {
		// The constructor already built the scene with forcePlus off, so the flag only takes
		// effect once Start builds the scene again.
		ChannelManager.forcePlus = true;
		Start();
		Open("OpenMixer");
		host.Do("Activator 3");
		Assert.False(cm.modal.gameObject.activeInHierarchy);
		Assert.Equal("DEL", Row(3, "Active/Text"));
		Assert.Equal("Guitar", cm.channels[3].instrument.name);
	}

	[Fact]
	public void InstrumentsStepThroughTheListAndTheLevelIsTheChannelsVolume() {
		Open("OpenMixer");
		host.Do("NextInstrument 1");
		Assert.Equal("Flute", Row(1, "In/InsText"));
		// Two more steps from Flute reach Drum Kit and stay there, so stepping past the last
		// instrument stops at the last one.
		host.Do("NextInstrument 1");
		host.Do("NextInstrument 1");
		Assert.Equal("Drum Kit", cm.channels[1].instrument.name);
		host.Do("PrevInstrument 1");
		Assert.Equal("Flute", Row(1, "In/InsText"));
		host.Do("set Row0/Slider 0.5");
		host.Do("SetLevel 0");
		// A second options click returns to the work screen so the key reaches the keyboard. The
		// slider's 0.5 halves the usual 0.756, giving 0.378.
		host.Do("ClickOptions OptionsButton");
		host.Do("key q");
		Assert.Equal("AudioSource: play piano pitch 1 volume 0.378", Lines("AudioSource").Single());
	}

	[Fact]
	public void OpenInstListsTheInstrumentsAClickShowsItsSamplesAndNameSetRenames() {
		Open("OpenInst");
		Assert.Equal(new[] { "Piano", "Guitar", "Flute", "Drum Kit" }, Listed("iListing", "iname"));
		// MIDI numbers show as three digits with leading zeros.
		Assert.Equal(new[] { "001", "026", "074", "118" }, Listed("iListing", "imidi"));
		host.Do("click Drum Kit");
		Assert.Equal("118", Get<InputField>("iMidi").text);
		Assert.Equal(new[] { "hihat", "tom", "kick", "snare", "cymbal" }, Listed("sListing", "wav"));
		// Each sample's key range, in the same order as the names above.
		Assert.Equal(new[] { "0-127", "63-71", "65-65", "72-72", "78-81" }, Listed("sListing", "range"));
		host.Do("set iName Drums");
		host.Do("NameSet");
		Assert.Equal("Drums", cm.instruments[3].name);
		Assert.Equal("Drums", Listed("iListing", "iname")[3]);
	}

	[Fact]
	public void MidiSetTakesAFreeNumberAndPutsTheOldOneBackOtherwise() {
		Open("OpenInst");
		host.Do("click Flute");
		// A non-number, the out-of-range 0 and 128, and Guitar's own 26 are each refused, and the
		// field goes back to 074.
		foreach (string rejected in new[] { "flute", "0", "128", "26" }) {
			host.Do("set iMidi " + rejected);
			host.Do("MidiSet");
			Assert.Equal("074", Get<InputField>("iMidi").text);
		}
		host.Do("set iMidi 75");
		host.Do("MidiSet");
		Assert.Equal(75, cm.instruments[2].midinum);
		Assert.Equal("075", Listed("iListing", "imidi")[2]);
	}

	[Fact]
	public void AnInstrumentsXmlInTheDataFolderReplacesTheListAndItsSampleFilesLoad() {
		string wav = Path.Combine(data, "bell.wav");
		File.Copy(Path.Combine(AppContext.BaseDirectory, "Resources/wavs/flute.wav"), wav);
		// Organ names the built-in piano sample, while Bells gives a file path.
		File.WriteAllText(Path.Combine(data, "instruments.xml"), "<instrument>\n <name>Organ</name>\n <wav>piano</wav>\n <reftone>60</reftone>\n <midi>20</midi>\n</instrument>\n"
			+ $"<instrument>\n <name>Bells</name>\n <wav>{wav}</wav>\n <reftone>72</reftone>\n <midi>15</midi>\n</instrument>\n");
		Start();
		// The list comes back sorted by name, with Bells first even though the file lists Organ
		// first.
		Assert.Equal(new[] { "Bells", "Organ" }, cm.instruments.Select(i => i.name));
		cm.ChangeInstrument(0, 0);
		host.Do("key q");
		// Key q is note 60 and Bells' reference tone is 72, one octave up, so the pitch is 0.5.
		Assert.Equal("AudioSource: play bell.wav pitch 0.5 volume 0.756", Lines("AudioSource").Single());
	}
}
