using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class ChannelEditor : MonoBehaviour
{
	/// <summary>
	/// Static scale factor between ticks and grid units: pointer offsets are divided by it to get
	/// ticks, and tick remainders are multiplied by it to shift the grid.
	/// </summary>
	public static int zoommulti = 4;
	/// <summary>
	/// The move/size mode flags are static and ClickMode always sets them as opposites.
	/// </summary>
	public static bool doMove = true;
	public static bool doSize;
	
	public ChannelManager cManager;
	public
	Scrollbar vScroll;
	public
	RectTransform noteWin;
	public
	RectTransform noteLabels;
	public
	RectTransform noteGrid;
	/// <summary>
	/// Width of the visible window in ticks, counted forward from the current tick.
	/// </summary>
	int tRange = 416;
	
	/// <summary>
	/// Links each channel note to its on-screen object; ReDraw keeps it limited to notes inside the
	/// visible tick range.
	/// </summary>
	Dictionary<Note, UISeqNote> viewNotes;
	int prevTick;

	bool doAdd;
	bool isDragging;
	float dragStart;
	Note dragnote;
	
	public void Init()
	{
		viewNotes = new Dictionary<Note,UISeqNote> ();
		foreach (Transform child in noteWin) {
			Destroy(child.gameObject);
		}
		hScrollChange();
		vScrollChange();
		ReDraw();
	}
	
	void Update()
	{
		// Redraws only when the tick has changed since the last hScrollChange.
		if (cManager.tick != prevTick) {
			hScrollChange();
		}
		if (isDragging) {
			float mult = 800f / Screen.width; // Pixel to unit ratio
			// Duration is the horizontal drag distance in ticks, clamped to 8..128; at 1600 px
			// width (mult 0.5), a 200 px drag with zoommulti 4 gives 25.
			dragnote.duration = (int)Mathf.Clamp((Input.mousePosition.x - dragStart) * mult / zoommulti,8,128);
			// A redraw during the drag can drop the note from view, so its object may be gone.
			if (viewNotes.ContainsKey(dragnote)) {
				viewNotes[dragnote].Align(cManager.tick);
			}
		}
	}

	public void DeleteSelected()
	{
		// Keys are collected first because removing from a dictionary while enumerating it throws.
		List<Note> removeList = new List<Note>();
		foreach (KeyValuePair<Note, UISeqNote> n in viewNotes) {
			if (n.Value.selected) {
				removeList.Add(n.Key);
			}
		}
		foreach (Note n in removeList) {
			Destroy(viewNotes[n].gameObject);
			viewNotes.Remove(n);
			cManager.channels[ChannelManager.defaultChannel].RemoveNote(n);
		}
	}

	public void ClickAdd(GameObject btn)
	{
		if (doAdd) {
			doAdd = false;
			cManager.LightChild(btn, false);
		} else {
			doAdd = true;
			cManager.LightChild(btn, true);
		}
	}

	public void ClickMode(GameObject btn)
	{
		if (doMove) {
			doMove = false;
			doSize = true;
			btn.GetComponent<Text>().text = "SIZE";
		} else {
			doMove = true;
			doSize = false;
			btn.GetComponent<Text>().text = "MOVE";
		}
	}

	public void AddNoteStart()
	{
		if (doAdd) {
			float mult = 800f / Screen.width; // Pixel to unit ratio
			// Row index counts down from 99 in 32-unit rows; at mult 0.5, height 1000, pointer y
			// 936 and no label scroll, the row is 98.
			int n = 99 - (int)(((Screen.height-Input.mousePosition.y)*mult+noteLabels.localPosition.y)/32f);
			int t = cManager.tick + (int)(Input.mousePosition.x*mult/zoommulti);
			dragStart = Input.mousePosition.x;
			dragnote = new Note(n, 16, t, 96);
			cManager.channels[ChannelManager.defaultChannel].AddNote(dragnote);
			AddSeqNote(dragnote);
			isDragging = true;
		}
	}

	public void AddNoteEnd()
	{
		isDragging = false;
		// Resyncs the view with the channel once the dragged note is final.
		ReDraw();
	}

	void ReDraw()
	{
		// Shifts the grid by the tick's remainder modulo 32, so tick 70 with zoommulti 4 gives
		// offset -24.
		float offset = ((cManager.tick-Mathf.Floor(cManager.tick/32f)*32f) * -zoommulti);
		noteGrid.localPosition = new Vector3(offset, noteGrid.localPosition.y, 0);
		
		// set all window notes to not "inview" before checking for change
		foreach (KeyValuePair<Note, UISeqNote> n in viewNotes) {
			n.Value.inview = false;
		}

		// Get note objects within viewing range
		Note[] inRange = cManager.channels[ChannelManager.defaultChannel].GetRange(cManager.tick, cManager.tick+tRange);
		// Update notes already in viewNotes
		// Add notes that are new
		foreach (Note n in inRange) {
			if (viewNotes.ContainsKey(n)) {
				viewNotes[n].Align(cManager.tick);
			} else {
				AddSeqNote(n);
			}
		}
		// Delete notes that are no longer in range
		List<Note> removeList = new List<Note>();
		foreach (KeyValuePair<Note, UISeqNote> n in viewNotes) {
			if (!n.Value.inview) {
				Destroy(n.Value.gameObject);
				removeList.Add(n.Key);
			}
		}
		foreach (Note n in removeList) {
			viewNotes.Remove(n);
		}
	}
	
	void AddSeqNote(Note note)
	{
		GameObject go;
		go = Instantiate(Resources.Load("SequenceNote")) as GameObject;
		go.transform.parent = noteWin;
		viewNotes.Add(note, go.GetComponent<UISeqNote>());
		viewNotes[note].Init(note, cManager.channels[ChannelManager.defaultChannel]);
		viewNotes[note].Align(cManager.tick);
	}

	public void vScrollChange()
	{
		// Maps the 0..1 scrollbar value onto the window height minus 256.
		float height = (vScroll.value * (noteWin.sizeDelta.y-256));
		noteWin.localPosition = new Vector3(noteWin.localPosition.x, height, 0);
		noteGrid.localPosition = new Vector3(noteGrid.localPosition.x, height, 0);
		noteLabels.localPosition = new Vector3(0, height, 0);
	}

	public void hScrollChange()
	{
		ReDraw();
		// Recording the tick stops Update from redrawing again until it moves.
		prevTick = cManager.tick;
	}
}
