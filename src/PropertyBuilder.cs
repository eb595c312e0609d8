namespace SshClient {
  /// <summary>A property ("prop" element) of an object a command returned.</summary>
  internal sealed class PropertyBuilder {
    private string name = "";
    private string type = "";
    private bool isNull = false;
    private string value = "";

    public void b(string name) {
      this.name = name;
    }

    public void L(string type) {
      this.type = type;
    }

    public void T(bool isNull) {
      this.isNull = isNull;
    }

    public void a(string value) {
      this.value = value;
    }
  }
}
