using UnityEngine;
using UnityEngine.UI;

// Shows one sample of an instrument in the instrument editor.
public class SampleEntry : MonoBehaviour {
	public int inum;
	public int snum;

	void Start() {
		Instrument.Sample s = ChannelManager.Instance.instruments[inum].samples[snum];
		transform.Find("wav").GetComponent<Text>().text = s.wav;
		transform.Find("reftone").GetComponent<Text>().text = s.reftone.ToString();
		transform.Find("range").GetComponent<Text>().text = s.semistart + "-" + s.semiend;
	}
}
