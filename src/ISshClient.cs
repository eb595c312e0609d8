namespace SshClient {
  /// <summary>
  /// What SessionChannel2 reports to its owner while it parses the XML output of a command: the
  /// start of an element (its attributes are then in SessionChannel2.Lk()) and its end.
  /// </summary>
  internal interface ISshClient {
    // namespaceUri, localName, qualifiedName, isEmpty
    void HandleResponse(string dataElement, string name, string value, bool hasSubtags);

    void HandleResponseEnd(string dataElement, string name, string value, bool success);
  }
}
