// Set while a song plays with recPlay on.
public class RecordOutput {
	public static bool record = false;
}
