using UnityEngine;

// The Options panel; ClickOptions calls Init each time it opens. It has nothing to set up yet.
public class SFOptions : MonoBehaviour {
	public void Init() {
	}
}
