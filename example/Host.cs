// The engine's other part of the start: it runs the frames and hands the user's input, one
// command a line, to the scene's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class Host {
	/// <summary>
	/// Seconds per frame; every frame the host runs advances Time by this much, and Wait converts
	/// seconds to frames with it.
	/// </summary>
	public const float Step = 1f / 60f;
	readonly Transform root;

	public Host(ChannelManager cm) {
		root = cm.transform;
	}

	/// <summary>
	/// Builds the scene and runs a first frame so its scripts wake and start, then runs one command
	/// per input line until the scene quits or the input ends.
	/// </summary>
	public static void Main() {
		var host = new Host(Scene.Build());
		Engine.Frame(Step);
		string line;
		while (!Engine.quit && (line = Console.ReadLine()) != null) {
			host.Do(line);
		}
		// When the input ends without a quit, another second of frames, 60 of them, runs before
		// the program exits.
		if (!Engine.quit) {
			host.Wait(1);
		}
	}

	// Carries out one command, then runs a frame.
	public void Do(string line) {
		// Repeated spaces give no empty words, and a blank line gives none at all, so it falls to
		// case null and only the frame runs.
		string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		string rest = string.Join(" ", w.Skip(1));
		try {
			switch (w.FirstOrDefault()) {
			case null:
				break;
			case "key":
				Engine.Press(w[1]);
				// The key shows as down in the first frame Wait runs and as up in Do's closing
				// frame; with a wait of 0 no frames run between, so both show in that one frame.
				Wait(w.Length > 2 ? Number(w[2]) : 0.25f);
				Engine.Release(w[1]);
				break;
			case "mouse":
				Input.mousePosition = new Vector3(Number(w[1]), Number(w[2]), 0);
				break;
			case "set":
				Set(Find(w[1]), string.Join(" ", w.Skip(2)));
				break;
			case "click":
				Click(rest);
				break;
			case "wait":
				Wait(Number(w[1]));
				break;
			case "show":
				Show(root);
				break;
			default:
				Call(w[0], w.Skip(1).ToArray());
				break;
			}
		} catch (Exception e) {
			// Call invokes through reflection, which wraps the method's own exception, so the
			// inner one is logged; a missing word shows up here as an index error.
			Debug.LogException(e is TargetInvocationException ? e.InnerException : e);
		}
		Engine.Frame(Step);
	}

	public void Wait(float seconds) {
		// Rounds to the nearest frame count: 0.25 seconds over 1/60 gives 15 frames, and zero or
		// negative seconds run none.
		for (int i = Mathf.RoundToInt(seconds / Step); i > 0; i--) {
			Engine.Frame(Step);
		}
	}

	// The scene's object of that name or path (its end), active or not.
	public GameObject Find(string name) {
		// Depth-first from the root, parents before children; the leading slash makes name match
		// whole path segments, so Text finds Splash/Text first and never matches In/InsText.
		return All(root).FirstOrDefault(t => ("/" + Path(t)).EndsWith("/" + name))?.gameObject
			?? throw new ArgumentException("No object " + name);
	}

	static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

	static IEnumerable<Transform> All(Transform t) => new[] { t }.Concat(t.Cast<Transform>().SelectMany(All));

	string Path(Transform t) => t == root ? "" : (t.parent == root ? "" : Path(t.parent) + "/") + t.gameObject.name;

	static void Set(GameObject go, string value) {
		if (go.GetComponent<InputField>() is InputField input) {
			input.text = value;
		} else if (go.GetComponent<Scrollbar>() is Scrollbar bar) {
			bar.value = Number(value);
		} else {
			go.GetComponent<Slider>().value = Number(value);
		}
	}

	// A pointer-up on the active list entry that shows text.
	void Click(string text) {
		// Only the first active object with an EventTrigger and a matching first Text fires;
		// GetComponentInChildren skips inactive children.
		foreach (Transform t in All(root).Where(t => t.gameObject.activeInHierarchy)) {
			EventTrigger trigger = t.GetComponent<EventTrigger>();
			if (trigger != null && t.gameObject.GetComponentInChildren<Text>()?.text == text) {
				foreach (EventTrigger.Entry e in trigger.delegates.Where(e => e.eventID == EventTriggerType.PointerUp)) {
					e.callback.Invoke(new BaseEventData());
				}
				return;
			}
		}
		throw new ArgumentException("No entry " + text);
	}

	// What a button does: a public method of the scene's component, as COMPONENT.METHOD or METHOD.
	void Call(string name, string[] args) {
		string[] parts = name.Split('.');
		// Searches the components of every object, active or not, depth-first; DeclaredOnly leaves
		// inherited methods out, and the first method with that name and argument count is taken.
		foreach (Component c in All(root).SelectMany(t => t.gameObject.GetComponents<Component>())) {
			MethodInfo m = c.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
				.FirstOrDefault(m => m.Name == parts.Last() && m.GetParameters().Length == args.Length);
			if (m != null && (parts.Length == 1 || c.GetType().Name == parts[0])) {
				// GameObject parameters are found by path, the rest converted in the invariant
				// culture, so 0.5 reads as a float anywhere.
				m.Invoke(c, m.GetParameters().Select((p, i) => p.ParameterType == typeof(GameObject) ? Find(args[i])
					: Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray());
				return;
			}
		}
		throw new ArgumentException("No method " + name);
	}

	void Show(Transform t) {
		if (!t.gameObject.activeSelf) {
			return;
		}
		// Text wins over InputField, then Scrollbar, then Slider; numbers keep at most two
		// decimals, so 0.333 prints as 0.33.
		string value = t.GetComponent<Text>()?.text ?? t.GetComponent<InputField>()?.text
			?? (t.GetComponent<Scrollbar>()?.value ?? t.GetComponent<Slider>()?.value)?.ToString("0.##", CultureInfo.InvariantCulture);
		if (value != null) {
			Console.WriteLine(Path(t) + ": " + value);
		}
		foreach (Transform c in t) {
			Show(c);
		}
	}
}
