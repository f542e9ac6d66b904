// Stand-in for the Unity engine's UI (UnityEngine.UI), event system (UnityEngine.EventSystems) and
// events (UnityEngine.Events): plain components that keep the values set on them, and event lists
// that call their listeners. Only the members that this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.UI {
public class Text : Component {
	public string text = "";
	public Color32 color;
}

public class InputField : Component {
	public string text = "";
}

public class Scrollbar : Component {
	public float value;
}

public class Slider : Component {
	public float value;
}

public class Image : Component {
	public Color32 color;
}
}

namespace UnityEngine.Events {
public delegate void UnityAction<T0>(T0 arg0);

public class UnityEvent<T0> {
	List<UnityAction<T0>> calls = new List<UnityAction<T0>>();

	public void AddListener(UnityAction<T0> call) => calls.Add(call);

	public void Invoke(T0 arg0) {
		foreach (UnityAction<T0> call in calls.ToArray()) {
			call(arg0);
		}
	}

	// The listeners of an instantiated copy call the copies of the original's components.
	internal void CopyTo(UnityEvent<T0> to, Dictionary<Object, Object> map) {
		to.calls = calls.Select(c => c.Target is Object o && map.TryGetValue(o, out Object copy)
			? (UnityAction<T0>)Delegate.CreateDelegate(typeof(UnityAction<T0>), copy, c.Method) : c).ToList();
	}
}
}

namespace UnityEngine.EventSystems {
public enum EventTriggerType { PointerUp, PointerClick, BeginDrag, Drag, EndDrag }

public class BaseEventData {
}

public class EventTrigger : Component {
	public List<Entry> delegates = new List<Entry>();

	public class TriggerEvent : UnityEvent<BaseEventData> {
	}

	public class Entry {
		public EventTriggerType eventID;
		public TriggerEvent callback = new TriggerEvent();
	}

	internal override void Remap(Dictionary<Object, Object> map) {
		base.Remap(map);
		delegates = delegates.Select(e => {
			var copy = new Entry { eventID = e.eventID };
			e.callback.CopyTo(copy.callback, map);
			return copy;
		}).ToList();
	}
}
}
