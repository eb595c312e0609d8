namespace SshClient {
// SSH names of the NIST curves.
internal static class CurveNames {
  // "nistp256", "nistp384" or "nistp521" for curve 0, 1 or 2 (see DhKeyPair).
  public static string b(int curve) {
    switch (curve) {
      case 0: return "nistp256";
      case 1: return "nistp384";
      case 2: return "nistp521";
    }
    return "";
  }
}
}
