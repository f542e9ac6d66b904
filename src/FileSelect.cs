/*
 * Builds a scrollable directory browser for the path in location. Populate clears the list and
 * resolves location to an existing directory. It then creates one row for the parent link, one for
 * each filtered file and one for each subdirectory, and wires each row to call fileSelect with its
 * full path on pointer-up. fileSelect writes that path into the input field, and ManualSet copies
 * the field back into location and repopulates, so typed and clicked paths follow the same route.
 */
using UnityEngine;
using System.IO;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public class FileSelect : MonoBehaviour {
	DirectoryInfo directoryInfo;
	DirectoryInfo directorySelection;
	FileInfo fileSelection;

	public string location;
	public RectTransform fileList;
	public InputField fileInput;
	public Text buttontext;
	public ScrollVert scroller;

	public string filter = "*.mid";

	public FileSelect() {
	}

	public void Populate() {
		fileInput.text = location;
		
		//reset scroller position
		scroller.InitBar();
		//clear out everything that exists already
		foreach( Transform t in fileList.transform) {
			GameObject.Destroy(t.gameObject);
		}
		// A location that is not a directory is read as a file path, and its nearest existing
		// ancestor is listed: /music/old/song.mid with only /music present lists /music.
		fileSelection = new FileInfo(location);
		if( Directory.Exists(location) ) {
			directoryInfo = new DirectoryInfo(location);
		}
		else {
			directoryInfo = fileSelection.Directory;
			while( directoryInfo != null && !directoryInfo.Exists ) {
				directoryInfo = directoryInfo.Parent;
			}
		}
		// Rows stack downward from y 0 in 32-unit steps, so cit ends as minus the total row
		// height.
		int cit = 0;
		Debug.Log( location );
		// The ".." row is skipped at a root, where Parent is null.
		if( directoryInfo != null && directoryInfo.Parent != null) {
			GameObject go = Instantiate(Resources.Load("DirEntry")) as GameObject;
			RectTransform rt = go.GetComponent<RectTransform>();
			rt.SetParent(fileList);
			rt.localPosition = new Vector3(16,cit,0);
			rt.sizeDelta = new Vector2(-32,32);
			rt.localScale = new Vector3(1,1,1);
			Text mytext = go.GetComponentInChildren<Text>();
			mytext.text = "..";
			EventTrigger trigger = go.GetComponent<EventTrigger>();
			EventTrigger.Entry entry = new EventTrigger.Entry();
			entry.eventID = EventTriggerType.PointerUp;
			string fName = directoryInfo.Parent.FullName;
			// fName is a new local in each block, so each listener keeps its own path.
			entry.callback.AddListener( (eventData) => { fileSelect(fName); } );
			trigger.delegates.Add(entry);		
			cit -= 32;
		}
		// Files come first and are matched against filter, then directories follow unfiltered.
		foreach( FileInfo fi in directoryInfo.GetFiles(filter)) {
			GameObject go = Instantiate(Resources.Load("FileEntry")) as GameObject;
			RectTransform rt = go.GetComponent<RectTransform>();
			rt.SetParent(fileList);
			rt.localPosition = new Vector3(16,cit,0);
			rt.sizeDelta = new Vector2(-32,32);
			rt.localScale = new Vector3(1,1,1);
			Text mytext = go.GetComponentInChildren<Text>();
			mytext.text = fi.Name;
			EventTrigger trigger = go.GetComponent<EventTrigger>();
			EventTrigger.Entry entry = new EventTrigger.Entry();
			entry.eventID = EventTriggerType.PointerUp;
			string fName = fi.FullName;
			entry.callback.AddListener( (eventData) => { fileSelect(fName); } );
			trigger.delegates.Add(entry);		
			cit -= 32;
		}
		foreach( DirectoryInfo di in directoryInfo.GetDirectories()) {
			GameObject go = Instantiate(Resources.Load("DirEntry")) as GameObject;
			RectTransform rt = go.GetComponent<RectTransform>();
			rt.SetParent(fileList);
			rt.localPosition = new Vector3(16,cit,0);
			rt.sizeDelta = new Vector2(-32,32);
			Text mytext = go.GetComponentInChildren<Text>();
			mytext.text = di.Name;
			EventTrigger trigger = go.GetComponent<EventTrigger>();
			EventTrigger.Entry entry = new EventTrigger.Entry();
			entry.eventID = EventTriggerType.PointerUp;
			string fName = di.FullName;
			entry.callback.AddListener( (eventData) => { fileSelect(fName); } );
			trigger.delegates.Add(entry);		
			cit -= 32;
		}
		float w = fileList.sizeDelta.x;
		// Three rows leave cit at -96, so the content height becomes 128, one row more than the
		// rows need.
		fileList.sizeDelta = new Vector2(w,Mathf.Abs(cit) + 32);
	}

	public void fileSelect(string fname) {
		fileInput.text = fname;
		ManualSet();
	}

	public void ManualSet() {
		location = fileInput.text;
		Populate();
	}

	public void UpLevel() {

		// Does nothing at "/" or when the listed directory has no parent.
		if(location != "/" && directoryInfo != null && directoryInfo.Parent != null) {
			directoryInfo = directoryInfo.Parent;
			location = directoryInfo.FullName;
			Populate();
		}
	}
	void Start () {
		fileInput.text = location;
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
