namespace SshClient
{
  /// <summary>Splits a string at any of the delimiter characters; empty parts are skipped.</summary>
  internal sealed class StringTokenizer
  {
    private readonly string[] tokens;
    private int position = 0;

    public StringTokenizer(string text, string delimiters)
    {
      tokens = (text ?? "").Split(delimiters.ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Whether a token is left.</summary>
    public bool c()
    {
      return position < tokens.Length;
    }

    /// <summary>The next token.</summary>
    public string J()
    {
      return tokens[position++];
    }
  }
}
