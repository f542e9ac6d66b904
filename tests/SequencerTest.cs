/*
 * Tests the sequencer view of the current channel: showing notes and adding, selecting, deleting,
 * moving and sizing them. Shown lists the note views in the note window, and At reads their
 * positions. Fire calls a view's EventTrigger callbacks directly. Drag sets the mouse, fires begin
 * drag, moves the mouse by the offset, then fires drag and end drag in that order. The positions
 * follow a scale of 4 units a tick across and 32 units a semitone down.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Xunit;

public class SequencerTest : SceneTest {
	UISeqNote[] Shown => cm.sequencer.noteWin.Cast<Transform>().Select(t => t.GetComponent<UISeqNote>()).ToArray();
	Vector3 At(UISeqNote n) => n.GetComponent<RectTransform>().localPosition;

	static void Fire(UISeqNote n, EventTriggerType id) {
		foreach (EventTrigger.Entry e in n.GetComponent<EventTrigger>().delegates.Where(e => e.eventID == id)) {
			e.callback.Invoke(new BaseEventData());
		}
	}

	void Drag(UISeqNote n, int x, int y) {
		host.Do("mouse 400 200");
		Fire(n, EventTriggerType.BeginDrag);
		host.Do($"mouse {400 + x} {200 + y}");
		Fire(n, EventTriggerType.Drag);
		Fire(n, EventTriggerType.EndDrag);
	}

	[Fact]
	public void ShowSequencerShowsTheChannelsNotesInViewAndShowKeyboardGoesBack() {
		cm.channels[0].AddNote(new Note(60, 16, 400, 96));
		cm.channels[0].AddNote(new Note(62, 16, 416, 96));
		cm.channels[1].AddNote(new Note(64, 16, 0, 96));
		host.Do("ShowSequencer");
		Assert.True(cm.Sequencer.gameObject.activeInHierarchy && cm.SubSeq.gameObject.activeInHierarchy);
		Assert.False(cm.Keyboard.gameObject.activeInHierarchy);
		// Only the note at 400 shows, at 400 × 4 = 1600; the note at 416 and channel 1's note are
		// left out.
		Assert.Equal(1600, At(Assert.Single(Shown)).x);
		host.Do("ShowKeyboard");
		Assert.False(cm.Sequencer.gameObject.activeInHierarchy);
		Assert.True(cm.Keyboard.gameObject.activeInHierarchy);
	}

	[Fact]
	public void AddPutsANoteAtThePointerAndTheDragSetsItsDuration() {
		host.Do("ShowSequencer");
		host.Do("set vScroll 0.5");
		host.Do("vScrollChange");
		host.Do("mouse 100 240");
		// A press adds nothing until ClickAdd turns adding on.
		host.Do("AddNoteStart");
		Assert.Empty(cm.channels[0].queuedNotes);
		host.Do("ClickAdd AddButton");
		// The button text's red is 255 while adding is on and goes back to 128 when it is off.
		Assert.Equal(255, Get<Text>("AddButton/Text").color.r);
		host.Do("AddNoteStart");
		Note n = Assert.Single(cm.channels[0].queuedNotes);
		// x 100 is tick 25, at 4 units a tick.
		Assert.Equal((46, 25, 8), (n.semitone, n.start, n.duration));
		host.Do("mouse 300 240");
		// Dragging to x 300 makes the note (300 - 100) / 4 = 50 ticks long.
		Assert.Equal(50, n.duration);
		host.Do("mouse 1000 240");
		host.Do("AddNoteEnd");
		// x 1000 would give 225 ticks, but the duration stops at 128, drawn 512 wide.
		Assert.Equal(128, n.duration);
		Assert.Equal(512, Assert.Single(Shown).GetComponent<RectTransform>().sizeDelta.x);
		host.Do("ClickAdd AddButton");
		Assert.Equal(128, Get<Text>("AddButton/Text").color.r);
		host.Do("AddNoteStart");
		Assert.Single(cm.channels[0].queuedNotes);
	}

	[Fact]
	public void AClickTogglesSelectionAndDeleteSelectedRemovesTheSelected() {
		Note keep = new Note(60, 16, 0, 96);
		cm.channels[0].AddNote(keep);
		cm.channels[0].AddNote(new Note(62, 16, 32, 96));
		host.Do("ShowSequencer");
		// x 128 is tick 32, the second note.
		UISeqNote second = Shown.Single(v => At(v).x == 128);
		Fire(second, EventTriggerType.PointerClick);
		Fire(Shown[0], EventTriggerType.PointerClick);
		// Clicking the first note twice leaves it unselected, so only the second is deleted.
		Fire(Shown[0], EventTriggerType.PointerClick);
		host.Do("DeleteSelected");
		Assert.Equal(new[] { keep }, cm.channels[0].queuedNotes);
		Assert.Equal(0, At(Assert.Single(Shown)).x);
	}

	[Fact]
	public void DraggingMovesANoteUnderMoveAndSizesItUnderSizeAndTheChannelPlaysItThere() {
		Note first = new Note(60, 16, 16, 96), n = new Note(62, 16, 32, 96);
		cm.channels[0].AddNote(first);
		cm.channels[0].AddNote(n);
		host.Do("ShowSequencer");
		Drag(Shown.Single(v => At(v).x == 128), -80, 64);
		// Moving -80 across is -20 ticks, from 32 to 12, and moving 64 down raises the pitch by 2.
		Assert.Equal((64, 12, 16), (n.semitone, n.start, n.duration));
		// The moved note now starts before first, so the queue reorders.
		Assert.Equal(new[] { n, first }, cm.channels[0].queuedNotes);
		host.Do("ClickMode ModeButton");
		Assert.Equal("SIZE", Get<Text>("ModeButton").text);
		// In SIZE mode the 40 across adds 10 ticks and the 200 down is ignored.
		Drag(Shown.Single(v => At(v).x == 48), 40, 200);
		Assert.Equal((64, 12, 26), (n.semitone, n.start, n.duration));
		host.Do("ClickMode ModeButton");
		Assert.Equal("MOVE", Get<Text>("ModeButton").text);
		Forget();
		host.Do("Play PlayButton");
		host.Wait(0.5f);
		// n at tick 12 plays first, as 64 at pitch 1.26, then first plays as 60.
		Assert.Equal(new[] { "AudioSource: play piano pitch 1.26 volume 0.756", "AudioSource: play piano pitch 1 volume 0.756" },
			Lines("AudioSource: play"));
	}

	[Fact]
	public void DragsKeepANoteWithinTheViewsTicksAndPitchesAndAtLeastATickLong() {
		Note n = new Note(98, 16, 8, 96);
		cm.channels[0].AddNote(n);
		host.Do("ShowSequencer");
		Drag(Shown[0], -400, 200);
		// The start stops at 0 and the pitch at 99.
		Assert.Equal((99, 0), (n.semitone, n.start));
		host.Do("ClickMode ModeButton");
		Drag(Shown[0], -400, 0);
		// Sizing down by 100 ticks leaves the duration at 1.
		Assert.Equal(1, n.duration);
	}

	[Fact]
	public void AlignPlacesANoteByItsTickAndPitch() {
		cm.channels[0].AddNote(new Note(60, 16, 40, 96));
		host.Do("ShowSequencer");
		UISeqNote v = Shown[0];
		v.inview = false;
		v.Align(32);
		// x is (40 - 32) × 4 = 32, y is -(99 - 60) × 32 = -1248, and the width is 16 × 4 = 64.
		Assert.Equal((32f, -1248f), (At(v).x, At(v).y));
		Assert.Equal(64, v.GetComponent<RectTransform>().sizeDelta.x);
		Assert.True(v.inview);
	}

	[Fact]
	public void TheViewFollowsTheSongsPositionAndScrollsThePitches() {
		foreach (int start in new[] { 0, 400, 500 }) {
			cm.channels[0].AddNote(new Note(60, 16, start, 96));
		}
		host.Do("ShowSequencer");
		Assert.Equal(new[] { 0f, 1600f }, Shown.Select(v => At(v).x));
		host.Do("set beatScroll 0.5");
		host.Do("SetBeatPos");
		host.Do("wait 0.1");
		// Half of the song's end, 500 + 16 = 516, is 258.
		Assert.Equal(258, cm.tick);
		// Seen from 258, the notes sit at (400 - 258) × 4 = 568 and (500 - 258) × 4 = 968, and the
		// note at 0 is no longer shown.
		Assert.Equal(new[] { 568f, 968f }, Shown.Select(v => At(v).x).OrderBy(x => x));
		host.Do("set vScroll 0.25");
		host.Do("vScrollChange");
		Assert.Equal(736, cm.sequencer.noteWin.localPosition.y);
	}
}
