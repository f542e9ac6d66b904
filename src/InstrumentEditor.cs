/*
 * Edits the instrument list held by a ChannelManager. Init rebuilds the instrument listing with
 * one row per instrument showing its name and three-digit MIDI number, records which MIDI numbers
 * are taken, and reselects the current instrument. InstSelect fills the name and MIDI fields and
 * rebuilds the sample listing for that instrument. NameSet and MidiSet write the fields back to
 * the selected instrument and call Init to redraw everything.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class InstrumentEditor : MonoBehaviour {
	public ChannelManager cManager;
	public GameObject iListing;
	public GameObject sListing;
	public InputField iMidi;
	public InputField iName;

	/// <summary>
	/// One flag per MIDI number from 0 to 127, true when some instrument uses it, refilled on each
	/// Init.
	/// </summary>
	bool [] midiMapped;
	int selectedIn = 0;

	public InstrumentEditor() {
	}
	void Awake() {
		midiMapped = new bool[128];
		
	}
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	public void Init() {
		RectTransform rt = iListing.GetComponent<RectTransform>();
		ScrollVert scr = iListing.GetComponent<ScrollVert>();
		scr.InitBar();
		for( int e = 0; e < 128; e++ ) {
			midiMapped[e] = false;
		}
		//clear out everything that exists already
		foreach( Transform t in rt.transform) {
			GameObject.Destroy(t.gameObject);
		}
		int cit = 0;
		for(int i = 0; i < cManager.instruments.Count; i++ ) {
			// midinum must lie between 0 and 127 to index this table.
			midiMapped[cManager.instruments[i].midinum] = true;
			GameObject go = Instantiate(Resources.Load("iEntry")) as GameObject;
			RectTransform rt2 = go.GetComponent<RectTransform>();
			rt2.SetParent(rt);
			rt2.localPosition = new Vector3(4,cit,0);
			rt2.sizeDelta = new Vector2(-8,32);
			rt2.localScale = new Vector3(1,1,1);
			Text nameText = go.transform.Find("iname").gameObject.GetComponent<Text>();
			nameText.text = cManager.instruments[i].name;
			Text midiText = go.transform.Find("imidi").gameObject.GetComponent<Text>();
			midiText.text = cManager.instruments[i].midinum.ToString("000");
			EventTrigger trigger = go.GetComponent<EventTrigger>();
			EventTrigger.Entry entry = new EventTrigger.Entry();
			entry.eventID = EventTriggerType.PointerUp;
			// Copying i gives each row's listener its own index rather than the shared loop
			// variable.
			var myindex = i;
			entry.callback.AddListener( (eventData) => { InstSelect(myindex); } );
			trigger.delegates.Add(entry);		
			
			cit -= 32;
		}
		float w = rt.sizeDelta.x;
		rt.sizeDelta = new Vector2(w,Mathf.Abs(cit) + 32);
		// selectedIn survives rebuilds, so the same instrument stays selected after a rename or a
		// MIDI change.
		InstSelect(selectedIn);
	}

	public void InstSelect(int instrum) {
		Debug.Log(instrum.ToString());
		selectedIn = instrum;
		iMidi.text = cManager.instruments[selectedIn].midinum.ToString("000");
		iName.text = cManager.instruments[selectedIn].name;
		RectTransform rt = sListing.GetComponent<RectTransform>();
		ScrollVert scr = sListing.GetComponent<ScrollVert>();
		scr.InitBar();
		//clear out everything that exists already
		foreach( Transform t in rt.transform) {
			GameObject.Destroy(t.gameObject);
		}
		int cit = 0;
		for(int i = 0; i < cManager.instruments[selectedIn].samples.Count; i++ ) {
			GameObject go = Instantiate(Resources.Load("sEntry")) as GameObject;
			RectTransform rt2 = go.GetComponent<RectTransform>();
			rt2.SetParent(rt);
			rt2.localPosition = new Vector3(0,cit,0);
			// Sample rows are 150 high on a 160 step, so two rows give cit -320 and a content
			// height of 440.
			rt2.sizeDelta = new Vector2(0,150);
			rt2.localScale = new Vector3(1,1,1);
			SampleEntry se = go.GetComponent<SampleEntry>();
			se.inum = selectedIn;
			se.snum = i;
			
			cit -= 160;
			
		}
		float w = rt.sizeDelta.x;
		rt.sizeDelta = new Vector2(w,Mathf.Abs(cit) + 120);
		
	}

	public void NameSet() {
		cManager.instruments[selectedIn].name = iName.text;
		Init();
	}

	public void MidiSet() {
		int mval = 0;
		bool res = int.TryParse( iMidi.text, out mval);
		if(res) {
			// Accepted values run from 1 to 127 and must not already be in use, which counts the
			// selected instrument's own number; any rejected or unparsable entry restores the
			// stored number.
			if(( mval > 0 ) && (mval < 128) && !midiMapped[mval]) {
				cManager.instruments[selectedIn].midinum = mval;
				Init();
			}
			else {
				iMidi.text = cManager.instruments[selectedIn].midinum.ToString("000");
			}
		}
		else {
			iMidi.text = cManager.instruments[selectedIn].midinum.ToString("000");
		}

	}
}
