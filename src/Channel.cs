using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class Channel {
	public int number;
	public Instrument instrument;
	public float volume = 1f;
	// Every note of the channel, in start order.
	public List<Note> queuedNotes = new List<Note>();
	// The last tick whose notes have sounded.
	int played = -1;

	public Channel(int num, Instrument inst) {
		number = num;
		instrument = inst;
	}

	public void AddNote(Note note) {
		queuedNotes.Insert(queuedNotes.FindLastIndex(n => n.start <= note.start) + 1, note);
		ChannelManager.Instance.DirtyChannels();
	}

	public void RemoveNote(Note note) {
		queuedNotes.Remove(note);
		ChannelManager.Instance.DirtyChannels();
	}

	// The notes that sound between the ticks from and to.
	public Note[] GetRange(int from, int to) {
		return queuedNotes.FindAll(n => n.start < to && n.start + n.duration > from).ToArray();
	}

	// Sounds each note whose start was reached since the last Play or SetPosition.
	public void Play(int tick) {
		foreach (Note n in queuedNotes) {
			if (n.start > tick) {
				break;
			}
			if (n.start > played) {
				ChannelManager.Instance.PlayIt(n, number);
			}
		}
		played = tick;
	}

	public void SetPosition(int tick) {
		played = tick - 1;
	}

	public int GetLastBeat() {
		int last = 0;
		foreach (Note n in queuedNotes) {
			if (n.start + n.duration > last) {
				last = n.start + n.duration;
			}
		}
		return last;
	}

	public void ClearToEnd() {
		queuedNotes.RemoveAll(n => n.start > played);
		ChannelManager.Instance.DirtyChannels();
	}

	// Redraws the channel's row of the song overview: a mark for each note, against lasttick.
	public void UpdateMini() {
		RectTransform view = ChannelManager.Instance.songView;
		Transform row = view.Find(number.ToString());
		if (row == null) {
			row = new GameObject(number.ToString()).transform;
			row.SetParent(view);
		}
		foreach (Transform mark in row) {
			Object.Destroy(mark.gameObject);
		}
		float scale = view.sizeDelta.x / Mathf.Max(ChannelManager.Instance.lasttick, 1);
		float height = view.sizeDelta.y / 16;
		foreach (Note n in queuedNotes) {
			GameObject go = new GameObject("mark");
			go.AddComponent<Image>();
			RectTransform rt = go.GetComponent<RectTransform>();
			rt.SetParent(row);
			rt.localPosition = new Vector3(n.start * scale, -number * height, 0);
			rt.sizeDelta = new Vector2(n.duration * scale, height);
		}
	}
}
