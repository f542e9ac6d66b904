using UnityEngine;

// An on-screen key; its object is named by its semitone.
public class UINote : MonoBehaviour {
}
