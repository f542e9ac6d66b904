// The engine's part of the start: the scene that the engine would load, built and wired in code,
// with the prefabs that the scripts ask Resources for.
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public static class Scene {
	/// <summary>
	/// Each number becomes a UINote object of that name under Drumkit.
	/// </summary>
	public static readonly int[] drumPads = { 63, 65, 66, 68, 71, 72, 77, 78, 79, 81 };

	public static ChannelManager Build() {
		// Destroys any previous scene's objects and clears prefabs, coroutines, input and time, so
		// Build can run again.
		Engine.NewScene();
		var canvas = new GameObject("Canvas");
		// The host takes this component's transform as its root, so every path it prints or finds
		// starts below Canvas.
		ChannelManager cm = canvas.AddComponent<ChannelManager>();
		Transform root = canvas.transform;

		cm.splashScreen = Add("Splash", root);
		Add<Text>("Text", cm.splashScreen.transform).text = "MUSIC KEYBOARD";
		cm.Work = Rect("Work", root);
		cm.beatText = Add<Text>("beatText", cm.Work);
		cm.beatText.text = "000";
		cm.beatScroll = Add<Scrollbar>("beatScroll", cm.Work);
		cm.songView = Rect("songView", cm.Work, 800, 64);
		cm.bpmText = Add<Text>("bpmText", cm.Work);
		cm.bpmText.text = "100 bpm";
		cm.dChannelText = Add<Text>("dChannelText", cm.Work);
		cm.dChannelText.text = "01 Piano";
		cm.Keyboard = Rect("Keyboard", cm.Work);
		// Keys 48 to 76 inclusive: 29 UINote objects, each named by its number.
		for (int k = 48; k <= 76; k++) {
			Add<UINote>(k.ToString(), cm.Keyboard);
		}
		cm.Drumkit = Rect("Drumkit", cm.Work);
		foreach (int d in drumPads) {
			Add<UINote>(d.ToString(), cm.Drumkit);
		}
		cm.KeyScroller = Add("KeyScroller", cm.Work);
		cm.Sequencer = Rect("Sequencer", cm.Work);
		// ChannelEditor and ChannelManager are linked both ways here: sequencer on the manager,
		// cManager on the editor.
		ChannelEditor ce = cm.sequencer = cm.Sequencer.gameObject.AddComponent<ChannelEditor>();
		ce.cManager = cm;
		ce.vScroll = Add<Scrollbar>("vScroll", cm.Sequencer);
		// The 3200 height equals 100 rows of 32, the semitone range 0 to 99 within which UISeqNote
		// places notes.
		ce.noteLabels = Rect("noteLabels", cm.Sequencer, 32, 3200);
		ce.noteGrid = Rect("noteGrid", cm.Sequencer, 1664, 3200);
		ce.noteWin = Rect("noteWin", cm.Sequencer, 1664, 3200);
		cm.SubPlay = Rect("SubPlay", cm.Work);
		Button("PlayButton", "PLAY", cm.SubPlay);
		Button("RecButton", "REC", cm.SubPlay);
		cm.SubSeq = Rect("SubSeq", cm.Work);
		Button("AddButton", "ADD", cm.SubSeq);
		Add<Text>("ModeButton", cm.SubSeq).text = "MOVE";
		Button("OptionsButton", "OPTIONS", root);

		cm.Options = Rect("Options", root);
		cm.Options.gameObject.AddComponent<SFOptions>();
		cm.OMenu = Add("OMenu", cm.Options);
		cm.OFile = Add("OFile", cm.Options);
		FileSelect fs = cm.fileSelect = cm.OFile.AddComponent<FileSelect>();
		fs.fileInput = Add<InputField>("fileInput", cm.OFile.transform);
		fs.fileList = Rect("fileList", cm.OFile.transform);
		// List adds a ScrollVert to fileList and a Scrollbar named fileListBar beside it under
		// OFile.
		fs.scroller = List(fs.fileList);
		fs.buttontext = Button("LoadSaveButton", "LOAD", cm.OFile.transform);
		cm.OMixer = Add("OMixer", cm.Options);
		ChannelMixer mixer = cm.OMixer.AddComponent<ChannelMixer>();
		mixer.cManager = cm;
		// Fifteen mixer rows; each numbers itself 01 to 15 and nests InsText under In, reachable
		// as In/InsText.
		mixer.cEntries = new GameObject[15];
		for (int i = 0; i < 15; i++) {
			GameObject row = mixer.cEntries[i] = Add("Row" + i, cm.OMixer.transform);
			Add<Text>("Number", row.transform).text = (i + 1).ToString("00");
			Add<Text>("InsText", Add("In", row.transform).transform);
			Add<Slider>("Slider", row.transform);
			Add("Mask", row.transform);
			Add<Text>("Text", Add("Active", row.transform).transform);
		}
		cm.OInst = Add("OInst", cm.Options);
		InstrumentEditor ie = cm.OInst.AddComponent<InstrumentEditor>();
		ie.cManager = cm;
		ie.iListing = Rect("iListing", cm.OInst.transform).gameObject;
		List(ie.iListing.transform);
		ie.sListing = Rect("sListing", cm.OInst.transform).gameObject;
		List(ie.sListing.transform);
		ie.iName = Add<InputField>("iName", cm.OInst.transform);
		ie.iMidi = Add<InputField>("iMidi", cm.OInst.transform);

		GameObject modal = Add("Modal", root);
		cm.modal = modal.AddComponent<Modal>();
		Add<Text>("Text", modal.transform).text = "The lite version has three channels and the drums. Upgrade for more.";
		// Built active, then switched off; OpenModal turns it on, and SetActive wakes it once
		// frames are running.
		modal.SetActive(false);

		GameObject playNote = new GameObject("PlayNote");
		playNote.AddComponent<PlayNote>();
		playNote.AddComponent<AudioSource>();
		// Prefab takes the object out of the scene roots, so frames never run its scripts;
		// Resources.Load returns it for copying.
		Engine.Prefab("PlayNote", playNote);
		GameObject seqNote = new GameObject("SequenceNote");
		UISeqNote sn = seqNote.AddComponent<UISeqNote>();
		seqNote.AddComponent<Image>();
		EventTrigger trigger = seqNote.AddComponent<EventTrigger>();
		// These listeners target the prefab's own UISeqNote; Instantiate's remap rebinds them to
		// each copy's component.
		Wire(trigger, EventTriggerType.PointerClick, sn.Click);
		Wire(trigger, EventTriggerType.BeginDrag, sn.BeginDrag);
		Wire(trigger, EventTriggerType.Drag, sn.Drag);
		Wire(trigger, EventTriggerType.EndDrag, sn.EndDrag);
		Engine.Prefab("SequenceNote", seqNote);
		GameObject iEntry = Entry("iEntry", "iname");
		// Added after Entry registered the prefab, yet still part of it, since the registry holds
		// this same object.
		Add<Text>("imidi", iEntry.transform);
		GameObject sEntry = new GameObject("sEntry");
		sEntry.AddComponent<SampleEntry>();
		foreach (string t in new[] { "wav", "reftone", "range" }) {
			Add<Text>(t, sEntry.transform);
		}
		Engine.Prefab("sEntry", sEntry);
		Entry("DirEntry", "Text");
		Entry("FileEntry", "Text");
		return cm;
	}

	/// <summary>
	/// The new object starts as a scene root; SetParent moves it from the roots into parent's
	/// children.
	/// </summary>
	static GameObject Add(string name, Transform parent) {
		var go = new GameObject(name);
		go.transform.SetParent(parent);
		return go;
	}

	static T Add<T>(string name, Transform parent) where T : Component, new() => Add(name, parent).AddComponent<T>();

	/// <summary>
	/// The cast holds because every GameObject is created with a RectTransform; the size defaults
	/// to 800 by 32.
	/// </summary>
	static RectTransform Rect(string name, Transform parent, float width = 800, float height = 32) {
		var rt = (RectTransform)Add(name, parent).transform;
		rt.sizeDelta = new Vector2(width, height);
		return rt;
	}

	/// <summary>
	/// Returns the label rather than the object, so callers such as FileSelect can change its text.
	/// </summary>
	static Text Button(string name, string label, Transform parent) {
		GameObject b = Add(name, parent);
		b.AddComponent<Image>();
		Text t = Add<Text>("Text", b.transform);
		t.text = label;
		return t;
	}

	static ScrollVert List(Transform list) {
		ScrollVert sv = list.gameObject.AddComponent<ScrollVert>();
		// The bar is a sibling named after the list, not its child.
		sv.scrollbar = Add<Scrollbar>(list.gameObject.name + "Bar", list.parent);
		return sv;
	}

	/// <summary>
	/// Registers a prefab with an EventTrigger that has no entries and one Text child named
	/// textName.
	/// </summary>
	static GameObject Entry(string prefab, string textName) {
		var go = new GameObject(prefab);
		go.AddComponent<EventTrigger>();
		Add<Text>(textName, go.transform);
		Engine.Prefab(prefab, go);
		return go;
	}

	/// <summary>
	/// Appends a new entry each call, so wiring one event type twice gives two entries that both
	/// fire.
	/// </summary>
	static void Wire(EventTrigger trigger, EventTriggerType id, UnityEngine.Events.UnityAction<BaseEventData> call) {
		var entry = new EventTrigger.Entry { eventID = id };
		entry.callback.AddListener(call);
		trigger.delegates.Add(entry);
	}
}
