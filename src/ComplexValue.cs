namespace SshClient {
  /// <summary>
  /// An object a command returned ("psobj" or "netobj" element): its type, its value and its
  /// properties (PropertyBuilder).
  /// </summary>
  internal sealed class ComplexValue {
    private string type = "";
    private string value = "";
    private ByteQueue properties = new ByteQueue();

    public void U(string type) {
      this.type = type;
    }

    public string b() {
      return type;
    }

    public void g(string value) {
      this.value = value;
    }

    public string V() {
      return value;
    }

    public void c(PropertyBuilder property) {
      properties.Add(property);
    }
  }
}
