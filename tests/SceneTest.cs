using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the program afresh: the example's scene in a new data folder, one frame run,
// what it prints captured. A test fails where the engine logged an exception.
public abstract class SceneTest : IDisposable {
	readonly TextWriter console = Console.Out;
	readonly StringWriter output = new StringWriter();
	protected readonly string data = Directory.CreateTempSubdirectory().FullName;
	protected ChannelManager cm;
	protected Host host;

	protected SceneTest() {
		Application.persistentDataPath = data;
		ChannelManager.LiteVersion = true;
		ChannelManager.forcePlus = false;
		ChannelManager.bpm = 100;
		ChannelManager.ticktime = 1f / 32f * 60 / 100;
		ChannelManager.defaultChannel = 0;
		ChannelEditor.doMove = true;
		ChannelEditor.doSize = false;
		Start();
	}

	protected void Start() {
		cm = Scene.Build();
		Console.SetOut(output);
		host = new Host(cm);
		Engine.Frame(Host.Step);
	}

	protected string Output => output.ToString();
	protected string[] Lines(string start) => Output.Split('\n').Select(l => l.TrimEnd()).Where(l => l.StartsWith(start)).ToArray();
	protected void Forget() => output.GetStringBuilder().Clear();
	protected T Get<T>(string name) => host.Find(name).GetComponent<T>();

	// Runs frames until the next sound stops; the seconds that took.
	protected float UntilStop() {
		int stops = Lines("AudioSource: stop").Length;
		float seconds = 0;
		for (; Lines("AudioSource: stop").Length == stops && seconds < 10; seconds += Host.Step) {
			Engine.Frame(Host.Step);
		}
		return seconds;
	}

	public void Dispose() {
		Console.SetOut(console);
		Directory.Delete(data, true);
		Assert.DoesNotContain("Exception", Output);
	}
}
