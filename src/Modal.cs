using UnityEngine;

// The dialog that asks the lite version's user to upgrade.
public class Modal : MonoBehaviour {
	public void OpenModal() {
		gameObject.SetActive(true);
	}
}
