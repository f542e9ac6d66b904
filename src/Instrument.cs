/*
 * Describes an instrument as a named list of samples. Each sample covers an inclusive semitone
 * range and is tied to a reference tone. Instruments sort by midinum, and GetSample picks the
 * sample whose range holds a given semitone.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;

public class Instrument : System.IComparable<Instrument> {
	public string name;
	public List<Sample> samples;
	public int itype;
	public int midinum = 1;
	public float minTime = 0.2f;
	public float maxTime = 4.0f;
	public float fadeTime = 0.5f;
	public Instrument(string nname, string wav, int nreftone = 60, int midi = 1, int intype = 0) {
		name = nname;
		samples = new List<Sample>();
		samples.Add(new Sample(wav, nreftone, 0, 127));
		midinum = midi;
		itype = intype;
	}

	public int CompareTo(Instrument other) {
		return midinum.CompareTo(other.midinum);
	}

	public Sample GetSample( int semitone ) {
		Sample ret = null;
		foreach( Sample s in samples ) {
			// Where ranges overlap, the sample added last wins, and a semitone with no match
			// returns null.
			if( s.semistart <= semitone && s.semiend >= semitone) {
				ret = s;
			}
		}
		return ret;
	}

	public void AddSample(string nwav, int nreftone, int ss, int se) {
		samples.Add(new Sample(nwav, nreftone, ss, se));
	}

	public class Sample {
		public AudioClip clip;
		public string wav;
		public int reftone;
		public int semistart;
		public int semiend;
		public Sample(string swav, int rtone, int ss = 0, int se = 127) {
			
			reftone = rtone;
			semistart = ss;
			semiend = se;
			wav = swav;
			string ext = Path.GetExtension(wav);
			// A name without an extension loads from Resources/wavs, while one with an extension
			// is loaded by a coroutine started on ChannelManager.Instance.
			if(ext == string.Empty) {
				clip = Resources.Load("wavs/" + wav) as AudioClip;
			}
			else {
				ChannelManager.Instance.StartCoroutine(LoadFile(wav));
			
			}
		}
		
		IEnumerator LoadFile( string filen ) {
			string path = filen;
			if(!path.StartsWith("http://")) {
				path = "file://" + filen;
			}
			WWW www = new WWW(path);
			clip = www.GetAudioClip(false, false);
			while (!clip.isReadyToPlay) {
				yield return www;
			}
			clip.name = Path.GetFileName(path);
			
		}
	}
}
