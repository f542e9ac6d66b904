// Stand-in for the Unity engine (namespace UnityEngine). It is not the engine: it holds only the
// members that this project's scripts call, behaving as the engine does, and the hooks that its
// host (example/, tests/) needs: Engine.NewScene, Engine.Prefab, Engine.Press, Engine.Release,
// Engine.Frame, Engine.quit and a settable Input.mousePosition. No display, no sound device:
// AudioSource prints a line where the engine would start or stop a sound.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine {

public class Object {
	public string name { get; set; }
	internal bool destroyed;

	static bool Alive(Object o) => !(o is null) && !o.destroyed;

	// A destroyed object equals null and tests false, as in the engine.
	public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
	public static bool operator !=(Object a, Object b) => !(a == b);
	public static implicit operator bool(Object o) => Alive(o);
	public override bool Equals(object o) => o is Object other ? this == other : o is null && !Alive(this);
	public override int GetHashCode() => base.GetHashCode();

	// Copies a GameObject with its components and children; references inside the copy point into it.
	public static Object Instantiate(Object original) {
		var map = new Dictionary<Object, Object>();
		GameObject copy = ((GameObject)original).Copy(map);
		foreach (Component c in map.Values.OfType<Component>()) {
			c.Remap(map);
		}
		copy.transform.parent = null;
		copy.Wake();
		return copy;
	}

	// Takes the game object out of the scene at once; the scripts destroy no lone component.
	public static void Destroy(Object obj) {
		GameObject go = (GameObject)obj;
		go.transform.parent = null;
		Engine.roots.Remove(go.transform);
		go.MarkDestroyed();
	}

	public static void DontDestroyOnLoad(Object target) {
	}
}

public class GameObject : Object {
	internal List<Component> components = new List<Component>();
	public bool activeSelf { get; private set; } = true;
	public Transform transform { get; private set; }

	public GameObject(string name) {
		this.name = name;
		transform = AddComponent<RectTransform>();
		Engine.roots.Add(transform);
	}

	public T AddComponent<T>() where T : Component, new() {
		T c = new T();
		c.gameObject = this;
		components.Add(c);
		return c;
	}

	public bool activeInHierarchy => activeSelf && !destroyed
		&& (transform.parent == null ? Engine.roots.Contains(transform) : transform.parent.gameObject.activeInHierarchy);

	public void SetActive(bool value) {
		activeSelf = value;
		if (value && Engine.running && activeInHierarchy) {
			Wake();
		}
	}

	public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
	public T[] GetComponents<T>() => components.OfType<T>().ToArray();
	public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

	public T[] GetComponentsInChildren<T>() {
		var found = new List<T>(components.OfType<T>());
		foreach (Transform child in transform) {
			if (child.gameObject.activeSelf) {
				found.AddRange(child.gameObject.GetComponentsInChildren<T>());
			}
		}
		return found.ToArray();
	}

	// The first active object of that name in the scene.
	public static GameObject Find(string name) {
		foreach (Transform t in Engine.Active()) {
			if (t.gameObject.name == name) {
				return t.gameObject;
			}
		}
		return null;
	}

	internal void Wake() {
		foreach (MonoBehaviour mb in GetComponentsInChildren<MonoBehaviour>()) {
			mb.Run("Awake", ref mb.awoken);
		}
	}

	internal GameObject Copy(Dictionary<Object, Object> map) {
		var copy = (GameObject)MemberwiseClone();
		map[this] = copy;
		copy.components = components.Select(c => c.Copy(map)).ToList();
		copy.transform = (Transform)map[transform];
		foreach (Transform child in transform) {
			child.gameObject.Copy(map);
		}
		return copy;
	}

	internal void MarkDestroyed() {
		destroyed = true;
		foreach (Component c in components) {
			(c as AudioSource)?.Stop();
			c.destroyed = true;
		}
		foreach (Transform child in transform) {
			child.gameObject.MarkDestroyed();
		}
	}
}

public class Component : Object {
	public GameObject gameObject { get; internal set; }
	public Transform transform => gameObject.transform;
	public T GetComponent<T>() => gameObject.GetComponent<T>();

	internal Component Copy(Dictionary<Object, Object> map) {
		var copy = (Component)MemberwiseClone();
		if (copy is MonoBehaviour mb) {
			mb.awoken = mb.started = false;
		}
		map[this] = copy;
		return copy;
	}

	// Points the copy's references to objects of the original at their copies.
	internal virtual void Remap(Dictionary<Object, Object> map) {
		for (Type t = GetType(); t != typeof(Object); t = t.BaseType) {
			foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
				if (f.GetValue(this) is Object o && map.TryGetValue(o, out Object copy)) {
					f.SetValue(this, copy);
				}
			}
		}
	}
}

public class Transform : Component, IEnumerable {
	internal List<Transform> children = new List<Transform>();
	Transform parentTransform;
	public Vector3 localPosition;
	public Vector3 localScale = new Vector3(1, 1, 1);

	public Transform parent { get => parentTransform; set => SetParent(value); }

	public void SetParent(Transform p) {
		(parentTransform is null ? Engine.roots : parentTransform.children).Remove(this);
		parentTransform = p;
		(p is null ? Engine.roots : p.children).Add(this);
	}

	// A child by its name, or by a path of names such as "In/InsText".
	public Transform Find(string path) {
		Transform t = this;
		foreach (string part in path.Split('/')) {
			t = t.children.Find(c => c.gameObject.name == part);
			if (t is null) {
				return null;
			}
		}
		return t;
	}

	public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

	internal override void Remap(Dictionary<Object, Object> map) {
		base.Remap(map);
		children = children.Select(c => (Transform)map[c]).ToList();
	}
}

public class RectTransform : Transform {
	public Vector2 sizeDelta;
}

public class MonoBehaviour : Component {
	internal bool awoken, started;

	// Runs to the first yield now, then resumes once a frame.
	public void StartCoroutine(IEnumerator routine) {
		if (Engine.Step(routine)) {
			Engine.coroutines.Add((this, routine));
		}
	}

	internal void Run(string message, ref bool once) {
		if (once) {
			return;
		}
		once = true;
		Run(message);
	}

	internal void Run(string message) {
		for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType) {
			MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
			if (m != null) {
				try {
					m.Invoke(this, null);
				} catch (TargetInvocationException e) {
					Debug.LogException(e.InnerException);
				}
				return;
			}
		}
	}
}

// The host's side of the engine: the scene, the frames, the keys and the prefabs.
public static class Engine {
	internal static List<Transform> roots = new List<Transform>();
	internal static List<(MonoBehaviour owner, IEnumerator routine)> coroutines = new List<(MonoBehaviour, IEnumerator)>();
	internal static Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
	internal static bool running;
	public static bool quit;

	public static void NewScene() {
		roots.ForEach(t => t.gameObject.MarkDestroyed());
		roots.Clear();
		coroutines.Clear();
		prefabs.Clear();
		running = quit = false;
		Input.Reset();
		Time.realtimeSinceStartup = 0;
	}

	// Takes a built object out of the scene; Resources.Load(path) then gives it.
	public static void Prefab(string path, GameObject prefab) {
		roots.Remove(prefab.transform);
		prefabs[path] = prefab;
	}

	public static void Press(string key) => Input.pressed.Add(key);
	public static void Release(string key) => Input.released.Add(key);

	public static void Frame(float step) {
		running = true;
		Input.NextFrame();
		Time.deltaTime = step;
		Time.realtimeSinceStartup += step;
		List<MonoBehaviour> all = Behaviours();
		foreach (MonoBehaviour mb in all) {
			if (mb && mb.gameObject.activeInHierarchy) {
				mb.Run("Awake", ref mb.awoken);
			}
		}
		foreach (MonoBehaviour mb in all) {
			if (mb && mb.gameObject.activeInHierarchy) {
				mb.Run("Start", ref mb.started);
			}
		}
		foreach (MonoBehaviour mb in Behaviours()) {
			if (mb && mb.gameObject.activeInHierarchy) {
				mb.Run("Awake", ref mb.awoken);
				mb.Run("Start", ref mb.started);
				mb.Run("Update");
			}
		}
		foreach (var c in coroutines.ToList()) {
			if (!c.owner || !c.owner.gameObject.activeInHierarchy || !Step(c.routine)) {
				coroutines.Remove(c);
			}
		}
	}

	internal static bool Step(IEnumerator routine) {
		try {
			return routine.MoveNext();
		} catch (Exception e) {
			Debug.LogException(e);
			return false;
		}
	}

	// Every active object of the scene, parents before children.
	internal static List<Transform> Active() {
		var found = new List<Transform>();
		void Walk(Transform t) {
			if (t.gameObject.activeSelf) {
				found.Add(t);
				foreach (Transform c in t.children) {
					Walk(c);
				}
			}
		}
		roots.ToList().ForEach(Walk);
		return found;
	}

	static List<MonoBehaviour> Behaviours() => Active().SelectMany(t => t.gameObject.components.OfType<MonoBehaviour>()).ToList();
}

public static class Resources {
	// A prefab that the host registered under path, else Resources/path.* beside the build output:
	// a .wav file gives an AudioClip, any other file a TextAsset.
	public static Object Load(string path) {
		if (Engine.prefabs.TryGetValue(path, out GameObject prefab)) {
			return prefab;
		}
		string dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path));
		string file = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*").FirstOrDefault() : null;
		if (file == null) {
			return null;
		}
		if (Path.GetExtension(file) == ".wav") {
			return new AudioClip(file);
		}
		return new TextAsset { name = Path.GetFileName(path), bytes = File.ReadAllBytes(file) };
	}
}

public class TextAsset : Object {
	public byte[] bytes { get; internal set; }
	public string text => Encoding.UTF8.GetString(bytes);
}

public class AudioClip : Object {
	internal AudioClip(string file) {
		name = Path.GetFileNameWithoutExtension(file);
		isReadyToPlay = File.Exists(file);
	}

	public bool isReadyToPlay { get; }
}

// Stands in for the sound device: it keeps what it is told and prints when a sound starts and stops.
public class AudioSource : Component {
	public AudioClip clip;
	public float pitch = 1;
	public float volume = 1;
	bool playing;

	public void Play() {
		playing = true;
		Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "AudioSource: play {0} pitch {1:0.###} volume {2:0.###}", clip?.name, pitch, volume));
	}

	public void Stop() {
		if (playing) {
			playing = false;
			Console.WriteLine("AudioSource: stop " + clip?.name);
		}
	}
}

public class WWW {
	readonly string url;

	public WWW(string url) {
		this.url = url;
	}

	public AudioClip GetAudioClip(bool threeD, bool stream) => new AudioClip(new Uri(url).LocalPath);
}

public static class Debug {
	public static void Log(object message) => Console.WriteLine(message);
	public static void LogException(Exception e) => Console.WriteLine(e);
}

public static class Mathf {
	public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
	public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
	public static float Clamp01(float value) => Clamp(value, 0f, 1f);
	public static int RoundToInt(float f) => (int)Math.Round(f);
	public static float Floor(float f) => MathF.Floor(f);
	public static int Abs(int i) => Math.Abs(i);
	public static float Pow(float f, float p) => MathF.Pow(f, p);
	public static int Max(int a, int b) => Math.Max(a, b);
	public static float Max(float a, float b) => Math.Max(a, b);
}

public struct Vector2 {
	public float x, y;
	public Vector2(float x, float y) {
		this.x = x;
		this.y = y;
	}
}

public struct Vector3 {
	public float x, y, z;
	public Vector3(float x, float y, float z) {
		this.x = x;
		this.y = y;
		this.z = z;
	}
}

public struct Color32 {
	public byte r, g, b, a;
	public Color32(byte r, byte g, byte b, byte a) {
		this.r = r;
		this.g = g;
		this.b = b;
		this.a = a;
	}
}

public enum KeyCode { Keypad0, Keypad1, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad9, KeypadPeriod }

// A key pressed or released by the host answers GetKeyDown or GetKeyUp in the next frame.
public static class Input {
	internal static HashSet<string> pressed = new HashSet<string>(), released = new HashSet<string>();
	static HashSet<string> down = new HashSet<string>(), up = new HashSet<string>();

	public static Vector3 mousePosition { get; set; }

	public static bool GetKeyDown(string name) => down.Contains(name);
	public static bool GetKeyUp(string name) => up.Contains(name);
	public static bool GetKeyDown(KeyCode key) => GetKeyDown(key.ToString());
	public static bool GetKeyUp(KeyCode key) => GetKeyUp(key.ToString());

	internal static void NextFrame() {
		(down, pressed) = (pressed, new HashSet<string>());
		(up, released) = (released, new HashSet<string>());
	}

	internal static void Reset() {
		NextFrame();
		NextFrame();
		mousePosition = new Vector3();
	}
}

public static class Screen {
	public static int width => 800;
	public static int height => 480;
}

public static class Time {
	public static float deltaTime { get; internal set; }
	public static float realtimeSinceStartup { get; internal set; }
}

public static class Application {
	static string dataPath;

	public static string persistentDataPath {
		get => dataPath ??= Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MusicKeyboard")).FullName;
		set => dataPath = value;
	}

	public static void Quit() => Engine.quit = true;
	public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
}

// Nothing in the program stores a key, so the store is empty.
public static class PlayerPrefs {
	static readonly HashSet<string> keys = new HashSet<string>();
	public static bool HasKey(string key) => keys.Contains(key);
}
}
