using UnityEngine;
using UnityEngine.UI;

// A list that scrolls vertically under its scrollbar.
public class ScrollVert : MonoBehaviour {
	public Scrollbar scrollbar;

	// Back to the top of the list.
	public void InitBar() {
		transform.localPosition = new Vector3(transform.localPosition.x, 0, 0);
		scrollbar.value = 1;
	}
}
