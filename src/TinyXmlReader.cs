// Steps through the tags of a small XML text, one tag a Read.
public class TinyXmlReader {
	string xml;
	int pos;

	public string tagName;
	public bool isOpeningTag;
	// The text after an opening tag, up to the next tag.
	public string content;

	public TinyXmlReader(string text) {
		xml = text;
	}

	public bool Read() {
		int open = xml.IndexOf('<', pos);
		int close = open < 0 ? -1 : xml.IndexOf('>', open);
		if (close < 0) {
			return false;
		}
		string tag = xml.Substring(open + 1, close - open - 1).Trim();
		isOpeningTag = !tag.StartsWith("/");
		tagName = tag.TrimStart('/').Split(' ')[0];
		pos = close + 1;
		int next = xml.IndexOf('<', pos);
		content = isOpeningTag ? xml.Substring(pos, (next < 0 ? xml.Length : next) - pos) : string.Empty;
		return true;
	}

	// Steps on until the closing tag of name.
	public bool Read(string name) {
		return Read() && !(tagName == name && !isOpeningTag);
	}
}
