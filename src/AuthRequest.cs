using System;

namespace SshClient {
// One Config request: "name=value" sets a setting, "name" alone reads it. A name may carry an
// index, "name[2]=value". The handlers answer with a string: the value on a read, "" after a set.
internal class AuthRequest {
  private readonly string name;
  private readonly int index = -1;
  private readonly string value;

  public AuthRequest(string configurationString) {
    int equals = configurationString.IndexOf('=');
    name = (equals < 0 ? configurationString : configurationString.Substring(0, equals)).Trim();
    // The value keeps its spaces: "LocalEOL=\r\n" and "FileMaskDelimiter= " need them.
    if (equals >= 0) value = configurationString.Substring(equals + 1);
    int open = name.IndexOf('[');
    if (open > 0 && name.EndsWith("]", StringComparison.Ordinal)) {
      index = int.Parse(name.Substring(open + 1, name.Length - open - 2));
      name = name.Substring(0, open);
    }
  }

  // The name, without its index.
  public string r() {
    return name;
  }

  // The index in "name[index]", or -1.
  public int i() {
    return index;
  }

  public bool IsName(string settingName) {
    return string.Equals(name, settingName, StringComparison.OrdinalIgnoreCase);
  }

  // True for a read ("name" with no "=").
  public bool IsGet() {
    return value == null;
  }

  // The text after the first "=", as given; null on a read.
  public string GetValue() {
    return value;
  }

  // "True"/"False" in any case, or a number (non-zero is true).
  public bool GetBool() {
    string text = value.Trim();
    int number;
    if (int.TryParse(text, out number)) return number != 0;
    return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
  }

  public int GetInt() {
    return int.Parse(value.Trim());
  }

  public long GetLong() {
    return long.Parse(value.Trim());
  }

  // Other names of the members above.
  public bool W(string settingName) { return IsName(settingName); }
  public bool U() { return IsGet(); }
  public string d() { return GetValue(); }
  public string W() { return GetValue(); }
  public string GetRawValue() { return GetValue(); }
  public bool m() { return GetBool(); }
  public int V() { return GetInt(); }
  public long y() { return GetLong(); }
}
}
