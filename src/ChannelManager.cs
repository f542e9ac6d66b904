/*
 * Runs a small music sequencer and live instrument. It loads instrument definitions from XML,
 * creates channels, turns computer keys and on-screen key events into notes, and advances a tick
 * clock that drives playback and recording. A single persistent ChannelManager owns the channel
 * map, the per-channel table of sounding notes and the shared tick position. Update advances the
 * clock only while playing, and recomputes the song length when DirtyChannels has been called and
 * playback is stopped. MakeNote starts a note through PlayIt; EndNote measures the held time in
 * ticks and stores the note only while recording. The UI handlers switch panels, channels and
 * tempo, and load or save files through a MIDIfile helper.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;

using GoogleMobileAds.Api;

public class ChannelManager : MonoBehaviour {

  /// <summary>
  /// Start clears this when the "plus" PlayerPrefs key exists or forcePlus is set. While it stays
  /// true, channels are limited to 0, 1, 2 and 9, the key scroller is hidden and a banner ad is
  /// requested.
  /// </summary>
  public static bool LiteVersion = true;
  public static bool forcePlus = false;
  public static bool AmazonVersion = false;

  public static int bpm = 100;
  /// <summary>
  /// Length of one tick in seconds, with 32 ticks per beat. At 100 bpm: 60/100 = 0.6 s per beat,
  /// and 0.6/32 = 0.01875 s per tick. CalcTickTime recomputes it from bpm.
  /// </summary>
  public static float ticktime = 1f/32f*60/bpm;
  
  private void Awake() {
    // Keeps one instance alive across scene loads. A later duplicate destroys its own GameObject
    // so that Instance keeps pointing at the first one.
    if (Instance != null && Instance != this) {
      Destroy(gameObject);
    } else {
      Instance = this;
      DontDestroyOnLoad(gameObject);
    }
  }
  
  public static ChannelManager Instance { get; private set; }

  public static BannerView bannerView;

  public GameObject splashScreen;
  /// <summary>
  /// Keyed by MIDI channel number 0 to 15. Channel 9 is created at start with a drum-range
  /// instrument request.
  /// </summary>
  public Dictionary<int,Channel> channels;
  public List<Instrument> instruments;

  public float clock = 0;
  public int tick = 0;

  public static int defaultChannel = 0;

  /// <summary>
  /// One table per MIDI channel (16 in all), mapping a semitone to the PlayNote currently sounding
  /// on that channel. At most one note per semitone per channel can sound at a time.
  /// </summary>
  private Dictionary<int,PlayNote>[] playNotes;

  /// <summary>
  /// Maps semitones 36 to 95 to the on-screen key components found by BuildUIKeys. It is rebuilt
  /// whenever the visible key panel changes.
  /// </summary>
  public static Dictionary<int,UINote> uiKeys;

  private bool doPlay = false;
  private bool doRecord = false;
  /// <summary>
  /// Set through DirtyChannels. Update acts on it only while stopped, to recompute lasttick and
  /// redraw the beat views.
  /// </summary>
  private bool dirty = false;
  public bool recPlay = false;

  /// <summary>
  /// Last tick of the song. Playback stops once tick passes it. The initial 32 is one beat.
  /// </summary>
  public int lasttick = 32;
  
  public Text beatText;
  public Scrollbar beatScroll;
  public RectTransform songView;
  public Text bpmText;

  private GameObject playBtn;

  public Text dChannelText;
  public RectTransform Keyboard;
  public GameObject KeyScroller;
  public RectTransform Drumkit;
  public RectTransform Sequencer;
  public RectTransform SubPlay;
  public RectTransform SubSeq;
  public ChannelEditor sequencer;
  public RectTransform Work;
  public RectTransform Options;
  public GameObject OMenu;
  public GameObject OFile;
  public GameObject OMixer;
  public GameObject OInst;
  public FileSelect fileSelect;
  public Modal modal;

  private MIDIfile midi;

  private string filestate = "LOAD";

  /// <summary>
  /// Order matters here: the instruments must be loaded before the default channels ask
  /// GetInstrument for them. The demo files are copied before the MIDI helper is pointed at a file.
  /// </summary>
  void Start () {
    
    splashScreen.SetActive(true);
    
    if (PlayerPrefs.HasKey("plus") || forcePlus) {
      LiteVersion = false;
    }

    // Called after LiteVersion is resolved, so plus users get no banner.
    RequestBanner();
    
    channels = new Dictionary<int,Channel>();
    instruments = new List<Instrument>();
    // Sized to 16 so every MIDI channel number indexes a table, even for channels not yet in the
    // channel map.
    playNotes = new Dictionary<int,PlayNote>[16];
    
    for(int c = 0; c < 16; c++) {
      playNotes[c] = new Dictionary<int,PlayNote>();
    }

    uiKeys = new Dictionary<int,UINote>();
    
    InitInstruments();
    
    channels.Add(0, new Channel(0, GetInstrument(1)));
    channels.Add(1, new Channel(1, GetInstrument(26)));
    channels.Add(2, new Channel(2, GetInstrument(74)));
    channels.Add(9, new Channel(9, GetInstrument(118)));

    Extractdemo("silvery-moon");
    Extractdemo("morning-mood");

    midi = new MIDIfile(this);
    midi.filename = Application.persistentDataPath+"/example.mid";

    Options.gameObject.SetActive(false);
    Work.gameObject.SetActive(true);

    ShowKeyboard();
  }

  private bool dragging = false;
  private int lastdragnote = -1;

  void Update () {

    if (doPlay) {

      bool halfBeat = false;
      // Accumulates frame time and converts it into whole ticks. The remainder carries over, so
      // tempo stays steady when the frame rate varies. Several ticks can pass in one slow frame.
      clock += Time.deltaTime;
      while(clock > ticktime) {
        clock -= ticktime;
        tick++;
        // Masking with 28 tests bits 4, 8 and 16. This holds for ticks 0 to 3 of each 32-tick
        // beat, so the bpm label flashes white briefly at each beat, but only on frames that
        // advanced into those ticks.
        if((tick & 28) == 0) {
          halfBeat = true;
        }
      }

      moveSelect();

      // Each channel gets the current tick after the clock step, so every channel plays against
      // the same position in a frame.
      foreach(KeyValuePair<int, Channel> kvp in channels) {
        kvp.Value.Play(tick);
      }
      
      if(halfBeat) {
        bpmText.color = new Color32(255, 255, 255, 255);
      } else {
        bpmText.color = new Color32(64, 128, 192, 255);
      }
      
      // Playback stops at the end of the song, but recording runs on past lasttick. Stopping
      // rewinds every channel to tick 0 and restores the play button's unlit colours.
      if (tick > lasttick && !doRecord) {
        doPlay = false;
        RecordOutput.record = false;
        recPlay = false;
        LightChild(playBtn);
        tick = 0;
        foreach(KeyValuePair<int, Channel> kvp in channels) {
          kvp.Value.SetPosition(tick);
        }
        moveSelect();
      }
    } else { 
      
      bpmText.color = new Color32(128, 192, 255, 255);

      if (dirty) {
        // Song length becomes the latest last beat over all channels. SetBeatPos then maps the
        // scrollbar's current fraction onto the new length.
        lasttick = 0;
        dirty = false;
        foreach(KeyValuePair<int, Channel> kvp in channels) {
          int t = kvp.Value.GetLastBeat();
          if (t>lasttick) { lasttick = t; }
        }
        Debug.Log("LT:"+lasttick);
        SetBeatPos();
        // The redraw is spread over frames, one channel per frame; see drawBeats.
        StartCoroutine(drawBeats());
      }
    }

    CheckKeys();
  }

  /// <summary>
  /// Polled every frame. The top letter row with the number keys plays semitones 60 to 76 as a
  /// piano layout, and the bottom row with the home row plays 48 to 62. All keys play on
  /// defaultChannel. Some semitones are reachable from two keys (for example q and comma both give
  /// 60); because they share one entry in playNotes, pressing the second restarts the note and
  /// releasing either key ends it.
  /// </summary>
  private void CheckKeys() {

  // Keyboard part

    if(Input.GetKeyDown("q")) {
      MakeNote(60, defaultChannel);
    }
    if(Input.GetKeyUp("q")) {
      EndNote(60, defaultChannel);
    }
    if(Input.GetKeyDown("2")) {
      MakeNote(61, defaultChannel);
    }
    if(Input.GetKeyUp("2")) {
      EndNote(61, defaultChannel);
    }
    if(Input.GetKeyDown("w")) {
      MakeNote(62, defaultChannel);
    }
    if(Input.GetKeyUp("w")) {
      EndNote(62, defaultChannel);
    }
    if(Input.GetKeyDown("3")) {
      MakeNote(63, defaultChannel);
    }
    if(Input.GetKeyUp("3")) {
      EndNote(63, defaultChannel);
    }
    if(Input.GetKeyDown("e")) {
      MakeNote(64, defaultChannel);
    }
    if(Input.GetKeyUp("e")) {
      EndNote(64, defaultChannel);
    }
    if(Input.GetKeyDown("r")) {
      MakeNote(65, defaultChannel);
    }
    if(Input.GetKeyUp("r")) {
      EndNote(65, defaultChannel);
    }
    if(Input.GetKeyDown("5")) {
      MakeNote(66, defaultChannel);
    }
    if(Input.GetKeyUp("5")) {
      EndNote(66, defaultChannel);
    }
    if(Input.GetKeyDown("t")) {
      MakeNote(67, defaultChannel);
    }
    if(Input.GetKeyUp("t")) {
      EndNote(67, defaultChannel);
    }
    if(Input.GetKeyDown("6")) {
      MakeNote(68, defaultChannel);
    }
    if(Input.GetKeyUp("6")) {
      EndNote(68, defaultChannel);
    }
    if(Input.GetKeyDown("y")) {
      MakeNote(69, defaultChannel);
    }
    if(Input.GetKeyUp("y")) {
      EndNote(69, defaultChannel);
    }
    if(Input.GetKeyDown("7")) {
      MakeNote(70, defaultChannel);
    }
    if(Input.GetKeyUp("7")) {
      EndNote(70, defaultChannel);
    }
    if(Input.GetKeyDown("u")) {
      MakeNote(71, defaultChannel);
    }
    if(Input.GetKeyUp("u")) {
      EndNote(71, defaultChannel);
    }
    if(Input.GetKeyDown("i")) {
      MakeNote(72, defaultChannel);
    }
    if(Input.GetKeyUp("i")) {
      EndNote(72, defaultChannel);
    }
    if(Input.GetKeyDown("9")) {
      MakeNote(73, defaultChannel);
    }
    if(Input.GetKeyUp("9")) {
      EndNote(73, defaultChannel);
    }
    if(Input.GetKeyDown("o")) {
      MakeNote(74, defaultChannel);
    }
    if(Input.GetKeyUp("o")) {
      EndNote(74, defaultChannel);
    }
    if(Input.GetKeyDown("0")) {
      MakeNote(75, defaultChannel);
    }
    if(Input.GetKeyUp("0")) {
      EndNote(75, defaultChannel);
    }
    if(Input.GetKeyDown("p")) {
      MakeNote(76, defaultChannel);
    }
    if(Input.GetKeyUp("p")) {
      EndNote(76, defaultChannel);
    }
    
    if(Input.GetKeyDown("z")) {
      MakeNote(48, defaultChannel);
    }
    if(Input.GetKeyUp("z")) {
      EndNote(48, defaultChannel);
    }
    if(Input.GetKeyDown("s")) {
      MakeNote(49, defaultChannel);
    }
    if(Input.GetKeyUp("s")) {
      EndNote(49, defaultChannel);
    }
    if(Input.GetKeyDown("x")) {
      MakeNote(50, defaultChannel);
    }
    if(Input.GetKeyUp("x")) {
      EndNote(50, defaultChannel);
    }
    if(Input.GetKeyDown("d")) {
      MakeNote(51, defaultChannel);
    }
    if(Input.GetKeyUp("d")) {
      EndNote(51, defaultChannel);
    }
    if(Input.GetKeyDown("c")) {
      MakeNote(52, defaultChannel);
    }
    if(Input.GetKeyUp("c")) {
      EndNote(52, defaultChannel);
    }
    if(Input.GetKeyDown("v")) {
      MakeNote(53, defaultChannel);
    }
    if(Input.GetKeyUp("v")) {
      EndNote(53, defaultChannel);
    }
    if(Input.GetKeyDown("g")) {
      MakeNote(54, defaultChannel);
    }
    if(Input.GetKeyUp("g")) {
      EndNote(54, defaultChannel);
    }
    if(Input.GetKeyDown("b")) {
      MakeNote(55, defaultChannel);
    }
    if(Input.GetKeyUp("b")) {
      EndNote(55, defaultChannel);
    }
    if(Input.GetKeyDown("h")) {
      MakeNote(56, defaultChannel);
    }
    if(Input.GetKeyUp("h")) {
      EndNote(56, defaultChannel);
    }
    if(Input.GetKeyDown("n")) {
      MakeNote(57, defaultChannel);
    }
    if(Input.GetKeyUp("n")) {
      EndNote(57, defaultChannel);
    }
    if(Input.GetKeyDown("j")) {
      MakeNote(58, defaultChannel);
    }
    if(Input.GetKeyUp("j")) {
      EndNote(58, defaultChannel);
    }
    if(Input.GetKeyDown("m")) {
      MakeNote(59, defaultChannel);
    }
    if(Input.GetKeyUp("m")) {
      EndNote(59, defaultChannel);
    }
    if(Input.GetKeyDown(",")) {
      MakeNote(60, defaultChannel);
    }
    if(Input.GetKeyUp(",")) {
      EndNote(60, defaultChannel);
    }
    if(Input.GetKeyDown("l")) {
      MakeNote(61, defaultChannel);
    }
    if(Input.GetKeyUp("l")) {
      EndNote(61, defaultChannel);
    }
    if(Input.GetKeyDown(".")) {
      MakeNote(62, defaultChannel);
    }
    if(Input.GetKeyUp(".")) {
      EndNote(62, defaultChannel);
    }

    // drumkit

    if (Input.GetKeyDown(KeyCode.Keypad0)) {
      // The numeric keypad plays fixed semitones for drum sounds. It still sends them to
      // defaultChannel, not to channel 9.
      MakeNote(65, defaultChannel);
    }
    if (Input.GetKeyUp(KeyCode.Keypad0)) {
      EndNote(65, defaultChannel);
    }
    
    if (Input.GetKeyDown(KeyCode.Keypad1)) {
      MakeNote(72, defaultChannel);
    }
    if (Input.GetKeyUp(KeyCode.Keypad1)) {
      EndNote(72, defaultChannel);
    }
    
    if (Input.GetKeyDown(KeyCode.KeypadPeriod)) {
      MakeNote(77, defaultChannel);
    }
    if (Input.GetKeyUp(KeyCode.KeypadPeriod)) {
      EndNote(77, defaultChannel);
    }
    
    if (Input.GetKeyDown(KeyCode.Keypad3)) {
      MakeNote(78, defaultChannel);
    }
    if (Input.GetKeyUp(KeyCode.Keypad3)) {
      EndNote(78, defaultChannel);
    }
    
    if (Input.GetKeyDown(KeyCode.Keypad4)) {
      MakeNote(71, defaultChannel);
    }
    if (Input.GetKeyUp(KeyCode.Keypad4)) {
      EndNote(71, defaultChannel);
    }
    
    if (Input.GetKeyDown(KeyCode.Keypad5)) {
      MakeNote(68, defaultChannel);
    }
    if (Input.GetKeyUp(KeyCode.Keypad5)) {
      EndNote(68, defaultChannel);
    }
    
    if (Input.GetKeyDown(KeyCode.Keypad6)) {
      MakeNote(63, defaultChannel);
    }
    if (Input.GetKeyUp(KeyCode.Keypad6)) {
      EndNote(63, defaultChannel);
    }
    
    if (Input.GetKeyDown(KeyCode.Keypad7)) {
      MakeNote(81, defaultChannel);
    }
    if (Input.GetKeyUp(KeyCode.Keypad7)) {
      EndNote(81, defaultChannel);
    }
    
    if (Input.GetKeyDown(KeyCode.Keypad9)) {
      MakeNote(79, defaultChannel);
    }
    if (Input.GetKeyUp(KeyCode.Keypad9)) {
      EndNote(79, defaultChannel);
    }
    
  }
  
  public void DirtyChannels() {
    dirty = true;
  }

  /// <summary>
  /// The note starts at the current tick. dur defaults to 0 because EndNote overwrites the duration
  /// from the real time the key was held.
  /// </summary>
  public void MakeNote(int semitone, int chann, int dur = 0) {
    Note myNote = new Note(semitone, dur, tick, 96);
    PlayIt(myNote, chann);
    // EndNote later reads timeStart from the note held by the stored PlayNote to work out how long
    // the key was held.
    myNote.timeStart = Time.realtimeSinceStartup;
  }

  /// <summary>
  /// chann must already be in the channel map, or the lookup throws. An existing note on the same
  /// semitone is stopped and removed first, so that the Add below never meets a duplicate key.
  /// </summary>
  public void PlayIt(Note myNote, int chann) {
    if (playNotes[chann].ContainsKey(myNote.semitone)) {
      if (playNotes[chann][myNote.semitone] != null) {
        playNotes[chann][myNote.semitone].StopNote(true);
      }
      playNotes[chann].Remove(myNote.semitone);
    }
    // Each sounding note is its own GameObject made from the "PlayNote" prefab in Resources. It is
    // told the note, the channel's current instrument and the channel itself.
    GameObject playnote = Instantiate(Resources.Load("PlayNote")) as GameObject;
    PlayNote pn = playnote.GetComponent<PlayNote>();
    pn.note = myNote;
    pn.instrument = channels[chann].instrument;
    pn.channel = channels[chann];
    playNotes[chann].Add(myNote.semitone, pn);
  }

  /// <summary>
  /// Does nothing when no note is sounding on that semitone, such as the initial lastdragnote of
  /// -1. Duration is the elapsed real time divided by ticktime and truncated: holding for 0.375 s
  /// at 100 bpm gives 0.375/0.01875 = 20 ticks.
  /// </summary>
  public void EndNote(int semitone, int chann) {
    if (playNotes[chann].ContainsKey(semitone)) {
      Note n = playNotes[chann][semitone].note;
      n.duration = (int)((Time.realtimeSinceStartup - n.timeStart) / ticktime);
      if (doRecord) {
        channels[chann].AddNote(n);
      }
      playNotes[chann][semitone].StopNote(false);
      playNotes[chann].Remove(semitone);
    }
  }

  /// <summary>
  /// In the lite version, asking for any channel above 2 other than 9 opens the upgrade modal and
  /// creates nothing. A new channel starts with instruments[1] in sorted order.
  /// </summary>
  public void EnsureChannel(int chann) {
    if (LiteVersion && chann > 2 && chann != 9) {
      modal.OpenModal();
      return;
    }
    if (!channels.ContainsKey(chann)) {
      channels.Add(chann, new Channel(chann, instruments[1]));
    }
  }

  /// <summary>
  /// Channels 0 and 1 are never removed, so falling back to channel 0 always finds a channel for
  /// the label. The label shows the channel number counted from 1 with two digits, for example
  /// channel 9 shows as "10".
  /// </summary>
  public void RemoveChannel(int chann) {
    if (channels.ContainsKey(chann) && chann > 1) {
      channels.Remove(chann);
      if (chann == defaultChannel) {
        defaultChannel = 0;
        dChannelText.text = (defaultChannel+1).ToString("00") + " " + channels[defaultChannel].instrument.name;
      }
    }
  }

  public void ChangeInstrument(int chann, int inst) {
    if (channels.ContainsKey(chann)) {
      // An index past the end of the list falls back to instruments[1].
      if (inst < instruments.Count) {
        channels[chann].instrument = instruments[inst];
      } else {
        channels[chann].instrument = instruments[1];
      }
    }
  }

  public void Quit() {
    Application.Quit();
  }

  public void Info() {
    Application.OpenURL("http://app-info.example/");
  }

  /// <summary>
  /// Ignored while recording, because StartRec owns play state then. A position past the song end
  /// is rewound to 0 before playing starts. Starting playback also recomputes ticktime and, when
  /// recPlay is set, turns on RecordOutput capture.
  /// </summary>
  public void Play(GameObject btn) {
    playBtn = btn;
    if (!doRecord) {
      if (tick > lasttick) {
        tick = 0;
        foreach(KeyValuePair<int, Channel> kvp in channels) {
          kvp.Value.SetPosition(tick);
        }
      }
      if (doPlay) {
        doPlay = false;
        RecordOutput.record = false;
        recPlay = false;
        LightChild(btn);
      } else {
        CalcTickTime();
        doPlay = true;
        if (recPlay) {
          RecordOutput.record = true;
        }
        LightChild(btn, true);
      }
    }
  }

  /// <summary>
  /// Scrollbar value is the fraction of the song played, clamped to 0..1. The label shows whole
  /// beats: tick 100 gives 100/32 = 3, shown as "003".
  /// </summary>
  public void moveSelect() {
    beatScroll.value = Mathf.Clamp01((tick*1f) / lasttick);
    beatText.text = (tick/32).ToString("000");
  }

  /// <summary>
  /// Updates one channel's mini view per frame to spread the work. The channel map must not change
  /// while this is running, because the enumeration spans frames.
  /// </summary>
  private IEnumerator drawBeats() {
    foreach(KeyValuePair<int, Channel> kvc in channels) {
      kvc.Value.UpdateMini();
      yield return true;
    }
    yield break;
  }

  /// <summary>
  /// Only takes effect while stopped. A scrollbar value of 0.5 with lasttick 320 moves every
  /// channel to tick 160.
  /// </summary>
  public void SetBeatPos() {
    if (!doPlay) {
      tick = (int)(beatScroll.value * lasttick);
      moveSelect();
      foreach(KeyValuePair<int, Channel> kvp in channels) {
        kvp.Value.SetPosition(tick);
      }
    }
  }

  public void ChangeBPM(int adjust) {
    // Tempo never drops below 1 bpm. ticktime is recomputed at once, so a change during playback
    // takes effect on the next frame.
    bpm = Mathf.Max(bpm + adjust, 1);
    bpmText.text = bpm.ToString("000") + " bpm";
    CalcTickTime();
  }
 
  /// <summary>
  /// Toggles between the work area and the options panel. Opening options always shows the menu
  /// sub-panel and hides the file, mixer and instrument sub-panels.
  /// </summary>
  public void ClickOptions(GameObject btn) {
    if (Options.gameObject.activeInHierarchy) {
      Options.gameObject.SetActive(false);
      Work.gameObject.SetActive(true);
      LightChild(btn);
    } else {
      Options.gameObject.SetActive(true);
      Work.gameObject.SetActive(false);
      Options.gameObject.GetComponent<SFOptions>().Init();
      OMenu.SetActive(true);
      OFile.SetActive(false);
      OMixer.SetActive(false);
      OInst.SetActive(false);
      LightChild(btn, true);
    }
  }

  /// <summary>
  /// Uses the location picked in the file browser. A save writes track 0. A load clears every
  /// channel only after LoadTrack(0) reports success, and then parses the loaded tracks into them.
  /// </summary>
  public void SetFileName() {
    midi.filename = fileSelect.location;
    OFile.SetActive(false);
    OMenu.SetActive(true);
    if (filestate == "SAVE") {
      midi.SaveTrack(0);
    } else if (midi.LoadTrack(0)) {
      ClearTracks();
      midi.ParseTracks();
    }
  }

  /// <summary>
  /// The browser button shows the mode text, "LOAD" or "SAVE", which SetFileName compares against.
  /// </summary>
  void OpenFileBrowser() {
    fileSelect.location = midi.filename;
    OMenu.SetActive(false);
    OFile.SetActive(true);
    fileSelect.buttontext.text = filestate;
    fileSelect.Populate();
  }

  public void LoadSong() {
    filestate = "LOAD";
    OpenFileBrowser();
  }

  public void SaveSong() {
    filestate = "SAVE";
    OpenFileBrowser();
  }

  public void OpenMixer() {
    OMenu.SetActive(false);
    OMixer.SetActive(true);
    OMixer.GetComponent<ChannelMixer>().Init();
  }

  public void OpenInst() {
    OMenu.SetActive(false);
    OInst.SetActive(true);
    OInst.GetComponent<InstrumentEditor>().Init();
  }

  /// <summary>
  /// Rewinds every channel to tick 0 before clearing, so ClearToEnd clears each whole track.
  /// </summary>
  public void ClearTracks() {
    tick = 0;
    foreach(KeyValuePair<int, Channel> kvp in channels) {
      kvp.Value.SetPosition(tick);
      kvp.Value.ClearToEnd();
    }
  }

  /// <summary>
  /// Steps through the existing channels in ascending order and stops at either end without
  /// wrapping. With channels {0, 1, 2, 9}, default 2 and adjust +1, the index goes from 2 to 3 and
  /// selects channel 9.
  /// </summary>
  public void ChangeChannel(int adjust) {
    int currentIndex = 0;
    int i = 0;
    List<int> availableChannels = new List<int>();
    for (int c = 0; c < 16; c++) {
      if (channels.ContainsKey(c)) {
        availableChannels.Add(c);
        if (c == defaultChannel) {
          currentIndex = i;
        }
        i++;
      }
    }
    defaultChannel = availableChannels[Mathf.Clamp(currentIndex+adjust, 0, availableChannels.Count-1)];
    dChannelText.text = (defaultChannel+1).ToString("00") + " " + channels[defaultChannel].instrument.name;
    if (Sequencer.gameObject.activeInHierarchy) {
      sequencer.Init();
    } else {
      // Outside the sequencer, the panel follows the instrument type: itype 1 shows the drum kit.
      // ShowKeyboard instead checks for channel 9.
      if (channels[defaultChannel].instrument.itype == 1) {
        Keyboard.gameObject.SetActive(false);
        Drumkit.gameObject.SetActive(true);
      } else {
        Keyboard.gameObject.SetActive(true);
        Drumkit.gameObject.SetActive(false);
      }
      // Rebuilt after the panels switch, because GameObject.Find only finds active objects, so the
      // key lookup depends on which panel is visible.
      BuildUIKeys();
    }
  }

  public void ShowSequencer() {
    Keyboard.gameObject.SetActive(false);
    Drumkit.gameObject.SetActive(false);
    Sequencer.gameObject.SetActive(true);
    SubSeq.gameObject.SetActive(true);
    sequencer.Init();
    BuildUIKeys();
  }

  public void ShowKeyboard() {
    if (defaultChannel == 9) {
      Keyboard.gameObject.SetActive(false);
      Drumkit.gameObject.SetActive(true);
    } else {
      Keyboard.gameObject.SetActive(true);
      Drumkit.gameObject.SetActive(false);
    }
    // The key scroller is hidden in the lite version.
    KeyScroller.SetActive(!LiteVersion);
    Sequencer.gameObject.SetActive(false);
    SubSeq.gameObject.SetActive(false);
    BuildUIKeys();
  }

  public void StartDrag() {
    dragging = true;
  }

  public void StopDrag() {
    // Ends only the note last entered while dragging. With no drag note yet, -1 matches no
    // sounding note and nothing happens.
    dragging = false;
    EndNote(lastdragnote, defaultChannel);
  }

  /// <summary>
  /// The key's GameObject name carries its semitone. Only its digits are read; see IntParseFast.
  /// </summary>
  public void StartNote(GameObject mkey) {
    int t = IntParseFast(mkey.name);
    MakeNote(t, defaultChannel);
  }

  public void StopNote(GameObject mkey) {
    int t = IntParseFast(mkey.name);
    EndNote(t, defaultChannel);
  }

  /// <summary>
  /// While a drag is in progress, entering a key starts its note and ExitNote ends it, so sliding
  /// across keys plays them in turn.
  /// </summary>
  public void EnterNote(GameObject mkey) {
    if (dragging) {
      int t = IntParseFast(mkey.name);
      MakeNote(t, defaultChannel);
      lastdragnote = t;
    }
  }

  public void ExitNote(GameObject mkey) {
    if (dragging) {
      int t = IntParseFast(mkey.name);
      EndNote(t, defaultChannel);
    }
  }

  /// <summary>
  /// Recording always plays as well. While it runs, Play ignores clicks and Update does not stop at
  /// lasttick. Stopping the recording redraws the channel mini views.
  /// </summary>
  public void StartRec(GameObject btn) {

    if (tick > lasttick) {
      tick = 0;
      foreach(KeyValuePair<int, Channel> kvp in channels) {
        kvp.Value.SetPosition(tick);
      }
    }
    if (doRecord) {
      doRecord = false;
      doPlay = false;
      LightChild(btn);
      StartCoroutine(drawBeats());
    } else {
      CalcTickTime();
      doRecord = true;
      doPlay = true;
      LightChild(btn, true);
    }
  }

  public void ClearToEnd() {
    channels[defaultChannel].ClearToEnd();
  }

  /// <summary>
  /// Looks up active objects named "36" to "95". Missing ones are skipped, so uiKeys holds only the
  /// keys on the visible panel.
  /// </summary>
  private void BuildUIKeys() {
    uiKeys.Clear();
    for (int i = 36; i < 96; i++) {
      GameObject keyObject = GameObject.Find(i.ToString());
      if (keyObject) {
        uiKeys.Add(i, keyObject.GetComponent<UINote>());
      }
    }
  }

  private void CalcTickTime() {
    // Same value as the field's initializer: at 120 bpm, 120/60*32 = 64 ticks per second, so
    // ticktime = 0.015625 s.
    ticktime = 1f/(bpm/60f*32f);
  }

  /// <summary>
  /// Rounds start and duration to the nearest multiple of level ticks. The default of 8 is a
  /// quarter of a beat. For example, start 13 becomes round(1.625)*8 = 16. A duration that rounds
  /// to 0 keeps its old value, so a short note does not vanish.
  /// </summary>
  private void AlignNote(Note note, int level = 8) {
    // Mathf.RoundToInt sends halves to the even integer, so 12 gives round(1.5)=2 → 16 and 20
    // gives round(2.5)=2 → 16.
    int t = (Mathf.RoundToInt(note.start / (level * 1f)) * level);
    int d = (Mathf.RoundToInt(note.duration / (level * 1f)) * level);
    note.start = t;
    if (d > 0) {
      note.duration = d;
    }
  }

  private int AlignTick(int tick, int level = 8) {
    return (Mathf.RoundToInt(tick / (level * 1f)) * level);
  }

  /// <summary>
  /// GetComponentsInChildren includes the button's own components, so the button and all its labels
  /// turn white when toggle is true and grey otherwise.
  /// </summary>
  public void LightChild(GameObject btn, bool toggle = false) {
    Text[] t = btn.GetComponentsInChildren<Text>();
    foreach(Text tt in t) {
      if (toggle) {
        tt.color = new Color32(255, 255, 255, 255);
      } else {
        tt.color = new Color32(128, 128, 128, 255);
      }
    }
    Image[] i = btn.GetComponentsInChildren<Image>();
    foreach(Image ii in i) {
      if (toggle) {
        ii.color = new Color32(255, 255, 255, 255);
      } else {
        ii.color = new Color32(128, 128, 128, 255);
      }
    }
  }

  private void InitInstruments() {
    // A saved instruments.xml in persistent data takes precedence over the built-in resource.
    var fp = Application.persistentDataPath + "/instruments.xml";
    string xmlStr = string.Empty;
    if (File.Exists(fp)) {
      xmlStr = File.ReadAllText(fp);
    } else {
      xmlStr = ((TextAsset)Resources.Load("instrumentsxml")).text;
    }
    TinyXmlReader xml = new TinyXmlReader(xmlStr);
    while (xml.Read()) {
      if (xml.tagName == "instrument" && xml.isOpeningTag) {
        var flag = false;
        Instrument inst = null;
        string instname = null;
        string path = null;
        // Defaults for tags missing from an instrument: reference tone 60, midi number 127 and
        // itype 0.
        int thistone = 60;
        int thismid = 127;
        int thisitype = 0;
        while (xml.Read("instrument")) {
          if (xml.isOpeningTag) {
            if (xml.tagName == "name") {
              instname = xml.content;
            }
            if (xml.tagName == "wav") {
              path = xml.content;
            }
            if (xml.tagName == "reftone") {
              thistone = int.Parse(xml.content);
            }
            if (xml.tagName == "midi") {
              thismid = int.Parse(xml.content);
            }
            if (xml.tagName == "itype") {
              thisitype = int.Parse(xml.content);
            }
            // The Instrument is created at its first sample tag, using only the name, wav,
            // reftone, midi and itype read so far. Those tags must therefore come before any
            // sample. Each sample defaults to tone 60 and covers semitones 0 to 127 unless it says
            // otherwise.
            if (xml.tagName == "sample") {
              if (!flag) {
                inst = new Instrument(instname, path, thistone, thismid, thisitype);
                flag = true;
              }
              string spath = null;
              int stone = 60;
              int sstart = 0;
              int send = 127;
              while (xml.Read("sample")) {
                if (xml.isOpeningTag) {
                  if (xml.tagName == "wav") {
                    spath = xml.content;
                  }
                  if (xml.tagName == "reftone") {
                    // int.Parse throws on non-numeric content, which aborts the whole load.
                    stone = int.Parse(xml.content);
                  }
                  if (xml.tagName == "semistart") {
                    sstart = int.Parse(xml.content);
                  }
                  if (xml.tagName == "semiend") {
                    send = int.Parse(xml.content);
                  }
                }
              }
              inst.AddSample(spath, stone, sstart, send);
            }
          }
        }
        // An instrument without sample tags is created here from its top-level values.
        if (!flag) {
          inst = new Instrument(instname, path, thistone, thismid, thisitype);
        }
        instruments.Add(inst);
      }
    }
    // Sorted by Instrument's own ordering, so fixed indexes such as instruments[1] refer to
    // positions after sorting.
    instruments.Sort();
  }

  /// <summary>
  /// Writes the same tag layout that InitInstruments reads. samples[0] supplies the instrument's
  /// top-level wav and reftone, and every later sample is written as a sample block. itype is
  /// omitted when 0, which matches the reader's default.
  /// </summary>
  private void SaveInstruments() {
    string xmlOut = string.Empty;
    foreach(Instrument inst in instruments) {
      xmlOut += "<instrument>\n" +
        " <name>" + inst.name + "</name>\n" +
        " <wav>" + inst.samples[0].wav + "</wav>\n" +
        " <reftone>" + inst.samples[0].reftone + "</reftone>\n" +
        " <midi>" + inst.midinum.ToString() + "</midi>\n";
      if (inst.itype > 0) {
        xmlOut += "<itype>" + inst.itype.ToString() + "</itype>\n";
      }
      for (int n = 1; n < inst.samples.Count; n++) {
        xmlOut += " <sample>\n" +
          "  <wav>" + inst.samples[n].wav + "</wav>\n" +
          "  <reftone>" + inst.samples[n].reftone + "</reftone>\n" +
          "  <semistart>" + inst.samples[n].semistart + "</semistart>\n" +
          "  <semiend>" + inst.samples[n].semiend + "</semiend>\n" +
          " </sample>\n";
      }
      xmlOut += "</instrument>\n";
    }
    var fp = Application.persistentDataPath + "/instruments.xml";
    File.WriteAllText(fp, xmlOut);
  }

  /// <summary>
  /// An exact midinum match wins; if several match, the last one in the list is used. Otherwise,
  /// when the request falls in one of the eight-number bands 25-32, 33-40, 41-48, 57-64, 65-72 or
  /// 73-80, the instrument with the lowest midinum in that same band is used. For example, 26 with
  /// only 25 and 27 present gives 25. If neither applies, instruments[1] is returned.
  /// </summary>
  private Instrument GetInstrument(int midnum) {
    int instIndex = 255;
    int lowestAbove = 0;
    int lowestMidinum = 255;
    for (int i = 0; i < instruments.Count; i++) {
      // A given request lies in at most one band, so only one of these tests can fire for it. The
      // shared lowestMidinum therefore tracks the minimum within that band.
      if (midnum > 72 && midnum < 81 && instruments[i].midinum > 72 && instruments[i].midinum < 81 && lowestMidinum > instruments[i].midinum) {
        lowestMidinum = instruments[i].midinum;
        lowestAbove = i;
      }
      if (midnum > 64 && midnum < 73 && instruments[i].midinum > 64 && instruments[i].midinum < 73 && lowestMidinum > instruments[i].midinum) {
        lowestMidinum = instruments[i].midinum;
        lowestAbove = i;
      }
      if (midnum > 56 && midnum < 65 && instruments[i].midinum > 56 && instruments[i].midinum < 65 && lowestMidinum > instruments[i].midinum) {
        lowestMidinum = instruments[i].midinum;
        lowestAbove = i;
      }
      if (midnum > 40 && midnum < 49 && instruments[i].midinum > 40 && instruments[i].midinum < 49 && lowestMidinum > instruments[i].midinum) {
        lowestMidinum = instruments[i].midinum;
        lowestAbove = i;
      }
      if (midnum > 32 && midnum < 41 && instruments[i].midinum > 32 && instruments[i].midinum < 41 && lowestMidinum > instruments[i].midinum) {
        lowestMidinum = instruments[i].midinum;
        lowestAbove = i;
      }
      if (midnum > 24 && midnum < 33 && instruments[i].midinum > 24 && instruments[i].midinum < 33 && lowestMidinum > instruments[i].midinum) {
        lowestMidinum = instruments[i].midinum;
        lowestAbove = i;
      }
      if (midnum == instruments[i].midinum) {
        instIndex = i;
      }
    }
    if (instIndex == 255) {
      if (lowestMidinum < 255) {
        instIndex = lowestAbove;
      } else {
        instIndex = 1;
      }
    }
    return instruments[instIndex];
  }

  /// <summary>
  /// Keeps only the characters '0' to '9' (':' and '/' are their ASCII neighbours) and ignores all
  /// others. "a6b1" gives 61, and a name with no digits gives 0. There is no overflow check.
  /// </summary>
  private int IntParseFast(string value) {
    int result = 0;
    for (int i = 0; i < value.Length; i++) {
      if (value[i] < ':' && value[i] > '/') {
        result = result * 10 + (value[i] - '0');
      }
    }
    return result;
  }

  /// <summary>
  /// Copies a bundled demo from Resources/demo into persistent data as a .mid file, only when that
  /// file does not exist yet, so an existing copy is never overwritten.
  /// </summary>
  private void Extractdemo(string resName) {
    var fp = Application.persistentDataPath + "/" + resName + ".mid";
    if (!File.Exists(fp)) {
      TextAsset demo = Resources.Load("demo/" + resName) as TextAsset;
      FileStream file = new FileStream(fp, FileMode.Create, FileAccess.Write);
      BinaryWriter binaryFile = new BinaryWriter(file);
      binaryFile.Write(demo.bytes);
      binaryFile.Close();
    }
  }

  private void RequestBanner() {
    string adUnitId = "YOUR_AD_UNIT_ID";
    // Only the lite version creates and loads a bottom banner through Google Mobile Ads.
    if (LiteVersion) {
      bannerView = new BannerView(adUnitId, AdSize.Banner, AdPosition.Bottom);
      AdRequest request = new AdRequest.Builder().Build();
      bannerView.LoadAd(request);
    }
  }

  /// <summary>
  /// Hides the banner created by RequestBanner, which exists only in the lite version.
  /// </summary>
  public static void StopBanner() {
    bannerView.Hide();
  }
}
