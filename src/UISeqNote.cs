using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

// A note in the sequencer's view; the prefab's EventTrigger calls Click and the drag handlers.
public class UISeqNote : MonoBehaviour {
	public bool selected;
	public bool inview;

	Note note;
	Channel channel;
	Vector3 dragFrom;
	int fromStart;
	int fromSemitone;
	int fromDuration;

	public void Init(Note n, Channel c) {
		note = n;
		channel = c;
	}

	// ChannelEditor.zoommulti units a tick from tick on, 32 a semitone down from semitone 99.
	public void Align(int tick) {
		RectTransform rt = GetComponent<RectTransform>();
		rt.localPosition = new Vector3((note.start - tick) * ChannelEditor.zoommulti, (note.semitone - 99) * 32, 0);
		rt.sizeDelta = new Vector2(note.duration * ChannelEditor.zoommulti, 32);
		inview = true;
	}

	public void Click(BaseEventData data) {
		selected = !selected;
		GetComponent<Image>().color = selected ? new Color32(255, 160, 64, 255) : new Color32(255, 255, 255, 255);
	}

	public void BeginDrag(BaseEventData data) {
		dragFrom = Input.mousePosition;
		fromStart = note.start;
		fromSemitone = note.semitone;
		fromDuration = note.duration;
	}

	public void Drag(BaseEventData data) {
		float mult = 800f / Screen.width; // Pixel to unit ratio
		int ticks = (int)((Input.mousePosition.x - dragFrom.x) * mult / ChannelEditor.zoommulti);
		if (ChannelEditor.doMove) {
			note.start = Mathf.Max(0, fromStart + ticks);
			note.semitone = Mathf.Clamp(fromSemitone + (int)((Input.mousePosition.y - dragFrom.y) * mult / 32f), 0, 99);
		}
		if (ChannelEditor.doSize) {
			note.duration = Mathf.Max(1, fromDuration + ticks);
		}
		Align(ChannelManager.Instance.tick);
	}

	// The channel keeps its notes in start order, so the moved note takes its new place.
	public void EndDrag(BaseEventData data) {
		channel.RemoveNote(note);
		channel.AddNote(note);
	}
}
