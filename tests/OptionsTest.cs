/*
 * Tests the options menu and its file browser. Listed gives the sorted texts of the browser's
 * entries, so the asserts don't depend on listing order. LoadSong or SaveSong opens the browser
 * and sets its button text. A path typed into fileInput only takes effect after ManualSet.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class OptionsTest : SceneTest {
	string[] Listed => cm.fileSelect.fileList.Cast<Transform>().Select(t => t.gameObject.GetComponentInChildren<Text>().text).OrderBy(s => s).ToArray();

	[Fact]
	public void ClickOptionsShowsItsMenuInsteadOfWorkAndAgainGoesBack() {
		host.Do("ClickOptions OptionsButton");
		Assert.True(cm.Options.gameObject.activeInHierarchy && cm.OMenu.activeInHierarchy);
		Assert.False(cm.Work.gameObject.activeInHierarchy || cm.OFile.activeSelf || cm.OMixer.activeSelf || cm.OInst.activeSelf);
		host.Do("ClickOptions OptionsButton");
		Assert.False(cm.Options.gameObject.activeInHierarchy);
		Assert.True(cm.Work.gameObject.activeInHierarchy);
	}

	[Fact]
	public void TheBrowserListsTheSongsFolderAndNavigates() {
		string songs = Directory.CreateDirectory(Path.Combine(data, "songs")).FullName;
		// The data folder as listed: a parent entry, the two demos and the new subfolder.
		string[] top = { "..", "morning-mood.mid", "silvery-moon.mid", "songs" };
		host.Do("ClickOptions OptionsButton");
		host.Do("LoadSong");
		Assert.Equal("LOAD", cm.fileSelect.buttontext.text);
		Assert.Equal(top, Listed);
		host.Do("click songs");
		Assert.Equal(songs, cm.fileSelect.location);
		Assert.Equal(new[] { ".." }, Listed);
		host.Do("click ..");
		Assert.Equal(top, Listed);
		host.Do("set fileInput " + songs);
		host.Do("ManualSet");
		Assert.Equal(new[] { ".." }, Listed);
		host.Do("UpLevel");
		// UpLevel from the subfolder puts the data folder's path in the input and lists that
		// folder again.
		Assert.Equal(data, cm.fileSelect.fileInput.text);
		Assert.Equal(top, Listed);
		// A file in a folder that doesn't exist leaves the listing on the data folder.
		host.Do("set fileInput " + Path.Combine(data, "new", "x.mid"));
		host.Do("ManualSet");
		Assert.Equal(top, Listed);
	}

	[Fact]
	public void TheBrowserLoadsAndSavesTheSelectedFile() {
		host.Do("ClickOptions OptionsButton");
		host.Do("LoadSong");
		host.Do("click silvery-moon.mid");
		Assert.Equal(Path.Combine(data, "silvery-moon.mid"), cm.fileSelect.fileInput.text);
		host.Do("SetFileName");
		// Loading returns to the options menu, and the demo's 13 notes in channel 0 show that it
		// loaded.
		Assert.True(cm.OMenu.activeSelf);
		Assert.False(cm.OFile.activeSelf);
		Assert.Equal(13, cm.channels[0].queuedNotes.Count);
		host.Do("SaveSong");
		Assert.Equal("SAVE", cm.fileSelect.buttontext.text);
		string copy = Path.Combine(data, "copy.mid");
		host.Do("set fileInput " + copy);
		host.Do("ManualSet");
		// Three entries, the parent and the two demos, since copy.mid is only written at
		// SetFileName.
		Assert.Equal(3, Listed.Length);
		host.Do("SetFileName");
		Assert.True(cm.OMenu.activeSelf);
		Assert.True(File.Exists(copy));
	}

	[Fact]
	public void InfoOpensTheProgramsPageAndQuitEndsTheProgram() {
		host.Do("Info");
		// Info only prints the URL it would open.
		Assert.Single(Lines("OpenURL: http://"));
		Assert.False(Engine.quit);
		host.Do("Quit");
		Assert.True(Engine.quit);
	}
}
