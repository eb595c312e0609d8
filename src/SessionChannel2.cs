using System.Threading.Tasks;

namespace SshClient {
  /// <summary>
  /// Parses the XML a remote command writes, as it arrives in pieces: each start tag is reported
  /// to the owner (HandleResponse, with the tag's attributes in Lk()) and each end tag
  /// (HandleResponseEnd); an empty element reports both. Text, comments, CDATA, declarations and
  /// processing instructions are passed over. A tag cut off at the end of a piece waits for the
  /// next one.
  /// </summary>
  internal sealed class SessionChannel2 {
    private readonly ISshClient owner;
    private readonly object context;
    // Validate; this parser checks nothing either way.
    private bool validate = true;
    // Received text not parsed yet (it holds an incomplete tag).
    private string pending = "";
    // The attributes of the last start tag (ParameterItem).
    private ByteQueue attributes = new ByteQueue();

    public SessionChannel2(ISshClient owner, object context) {
      this.owner = owner;
      this.context = context;
    }

    public void xq(bool value) {
      validate = value;
    }

    public ByteQueue Lk() {
      return attributes;
    }

    public async Task xR(string text) {
      pending += text;
      while (true) {
        int start = pending.IndexOf('<');
        if (start < 0) {
          pending = "";
          return;
        }
        int end;
        if (string.CompareOrdinal(pending, start, "<!--", 0, 4) == 0) {
          end = pending.IndexOf("-->", start + 4, System.StringComparison.Ordinal);
          if (end >= 0) end += 3;
        }
        else if (string.CompareOrdinal(pending, start, "<![CDATA[", 0, 9) == 0) {
          end = pending.IndexOf("]]>", start + 9, System.StringComparison.Ordinal);
          if (end >= 0) end += 3;
        }
        else {
          end = FindTagEnd(pending, start + 1);
        }
        if (end < 0) {
          pending = pending.Substring(start);
          return;
        }
        string tag = pending.Substring(start, end - start);
        pending = pending.Substring(end);

        if (tag.StartsWith("<!", System.StringComparison.Ordinal) || tag.StartsWith("<?", System.StringComparison.Ordinal)) {
          continue;
        }
        if (tag.StartsWith("</", System.StringComparison.Ordinal)) {
          string closed = tag.Substring(2, tag.Length - 3).Trim();
          owner.HandleResponseEnd("", closed, closed, false);
          continue;
        }
        bool empty = tag.EndsWith("/>", System.StringComparison.Ordinal);
        string name = ParseStartTag(tag.Substring(1, tag.Length - (empty ? 3 : 2)));
        owner.HandleResponse("", name, name, empty);
        if (empty) {
          owner.HandleResponseEnd("", name, name, true);
        }
      }
    }

    // The index after the '>' that ends the tag starting before from, skipping quoted values;
    // -1 while the tag is incomplete.
    private static int FindTagEnd(string text, int from) {
      char quote = '\0';
      for (int i = from; i < text.Length; i++) {
        char c = text[i];
        if (quote != '\0') {
          if (c == quote) quote = '\0';
        }
        else if (c == '"' || c == '\'') {
          quote = c;
        }
        else if (c == '>') {
          return i + 1;
        }
      }
      return -1;
    }

    // Reads the element name and its attributes (into attributes); returns the name.
    private string ParseStartTag(string body) {
      attributes = new ByteQueue();
      int i = 0;
      while (i < body.Length && !char.IsWhiteSpace(body[i])) i++;
      string name = body.Substring(0, i);
      while (true) {
        while (i < body.Length && char.IsWhiteSpace(body[i])) i++;
        if (i >= body.Length) break;
        int nameStart = i;
        while (i < body.Length && body[i] != '=' && !char.IsWhiteSpace(body[i])) i++;
        string attrName = body.Substring(nameStart, i - nameStart);
        while (i < body.Length && (char.IsWhiteSpace(body[i]) || body[i] == '=')) i++;
        string value = "";
        if (i < body.Length && (body[i] == '"' || body[i] == '\'')) {
          char quote = body[i++];
          int valueStart = i;
          while (i < body.Length && body[i] != quote) i++;
          value = System.Net.WebUtility.HtmlDecode(body.Substring(valueStart, i - valueStart));
          i++;
        }
        attributes.Add(new ParameterItem(attrName, value));
      }
      return name;
    }
  }
}
