/// <summary>
/// Holds one note's semitone, its start and duration in ticks, and its strength out of 127.
/// </summary>
public class Note {
	public int semitone;
	public int duration;
	public int start;
	public int strength;
	public float timeStart;

	public Note(int nsemitone, int nduration, int nstart, int nstrength) {
		semitone = nsemitone;
		duration = nduration;
		start = nstart;
		strength = nstrength;
	}
}
