namespace SshClient {
  /// <summary>An attribute of an XML element: its name and its decoded value.</summary>
  internal sealed class ParameterItem {
    private string name;
    private string value;

    public ParameterItem(string name, string value) {
      this.name = name;
      this.value = value;
    }

    public string o() {
      return name;
    }

    public string F() {
      return value;
    }
  }
}
