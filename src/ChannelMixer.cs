/*
 * Binds fifteen channel rows of a mixer panel to the channels held by a ChannelManager. Awake
 * caches each row's child widgets by path. Init then paints every row from the manager's channel
 * dictionary, and the button handlers change one channel by index and redraw only that row. Each
 * row's active-button label also serves as its state: "ADD" marks an empty channel and "DEL" an
 * active one.
 */
using UnityEngine;
using UnityEngine.UI;

public class ChannelMixer : MonoBehaviour {

	public GameObject [] cEntries;
	public ChannelManager cManager;
	Text [] instrumentTexts;
	GameObject [] levels;
	GameObject [] masks;
	Text [] activeTexts;

	public ChannelMixer() {
	}

	/// <summary>
	/// Each of the first 15 cEntries rows needs In/InsText, Slider, Mask and Active/Text children,
	/// or this loop fails on that row.
	/// </summary>
	void Awake() {
		instrumentTexts = new Text[15];
		levels = new GameObject[15];
		masks = new GameObject[15];
		activeTexts = new Text[15];
		for(int i = 0; i < 15; i++) {
			instrumentTexts[i] = cEntries[i].transform.Find("In/InsText").gameObject.GetComponent<Text>();
			levels[i] = cEntries[i].transform.Find("Slider").gameObject;
			masks[i] = cEntries[i].transform.Find("Mask").gameObject;
			activeTexts[i] = cEntries[i].transform.Find("Active/Text").gameObject.GetComponent<Text>();
		}
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	public void Init() {
		for(int i = 0; i < 15; i++ ) {
			if( cManager.channels.ContainsKey(i) ) {
				masks[i].SetActive(false);
				activeTexts[i].text = "DEL";
				instrumentTexts[i].text = cManager.channels[i].instrument.name;
				levels[i].GetComponent<Slider>().value = cManager.channels[i].volume;
			} else {
				masks[i].SetActive(true);
				activeTexts[i].text = "ADD";
				instrumentTexts[i].text = "Piano";
			}
		}

	}

	public void NextInstrument(int chann) {
		int curin = CurInstrument(chann);
		// Stops at the last instrument in the list, but the label is rewritten either way.
		if( curin < cManager.instruments.Count-1 ) {
			cManager.channels[chann].instrument = cManager.instruments[curin+1];
		}
		instrumentTexts[chann].text = cManager.channels[chann].instrument.name;
	}

	public void PrevInstrument(int chann) {
		int curin = CurInstrument(chann);
		// Steps down only while the current index is above 1, so at index 1 or 0 the channel keeps
		// its instrument.
		if( curin > 1 ) {
			cManager.channels[chann].instrument = cManager.instruments[curin-1];
		}
		instrumentTexts[chann].text = cManager.channels[chann].instrument.name;
	}

	int CurInstrument(int chann) {
		Instrument curin = cManager.channels[chann].instrument;
		for(int i = 0; i < cManager.instruments.Count; i++) {
			if(cManager.instruments[i] == curin) {
				return i;
			}
		}
		// An instrument not found in the list reports index 1.
		return 1;
	}

	public void SetLevel(int chann) {
		cManager.channels[chann].volume = levels[chann].GetComponent<Slider>().value;
	}

	public void Activator(int chann) {
		// In the lite version only channels 0 to 2 can be toggled, and any higher index opens the
		// modal instead.
		if( ChannelManager.LiteVersion && chann > 2 ) {
			cManager.modal.OpenModal();
			return;
		}
		// If the label reads neither "ADD" nor "DEL", nothing changes.
		if(activeTexts[chann].text == "ADD") {
			cManager.EnsureChannel(chann);
			masks[chann].SetActive(false);
			activeTexts[chann].text = "DEL";
			instrumentTexts[chann].text = cManager.channels[chann].instrument.name;
			levels[chann].GetComponent<Slider>().value = cManager.channels[chann].volume;
		}
		else if( activeTexts[chann].text == "DEL" ) {
			cManager.RemoveChannel(chann);
			masks[chann].SetActive(true);
			activeTexts[chann].text = "ADD";
		}
	}

	public void Swap(int chann) {

	}

	public void NumberClick(int chann) {

	}
}
