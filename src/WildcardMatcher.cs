using System;
using System.Text.RegularExpressions;

namespace SshClient {
// Name matching: static glob matching ('*' any run of chars, '?' one char) and, as an instance,
// a regular expression (shell prompt expressions).
internal class WildcardMatcher {
  private Regex expression;

  // options are RegexOptions bits (2 = Multiline).
  public WildcardMatcher(string pattern, int options) {
    this.expression = new Regex(pattern, (RegexOptions)options);
  }

  // True when the expression matches somewhere in text.
  public bool L(string text) {
    return this.expression.IsMatch(text);
  }

  // True when the whole name matches the glob mask.
  public static bool y(string name, string mask, bool ignoreCase) {
    if (ignoreCase) {
      name = name.ToLowerInvariant();
      mask = mask.ToLowerInvariant();
    }
    // Greedy match with one backtrack point: the last '*' seen and the name position it covers.
    int n = 0, m = 0, star = -1, starName = 0;
    while (n < name.Length) {
      if (m < mask.Length && (mask[m] == '?' || mask[m] == name[n])) {
        n++;
        m++;
      } else if (m < mask.Length && mask[m] == '*') {
        star = m++;
        starName = n;
      } else if (star >= 0) {
        m = star + 1;
        n = ++starName;
      } else {
        return false;
      }
    }
    while (m < mask.Length && mask[m] == '*') m++;
    return m == mask.Length;
  }

  // Case-sensitive glob match.
  public static bool E(string value, string pattern) {
    return y(value, pattern, false);
  }
}
}
