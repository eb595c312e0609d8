using System.Text;
using SshClient;
using Xunit;

namespace RaldaRix.Tests {
public class UmacTests {
  // RFC 4418 section 5: key "abcdefghijklmnop", nonce "bcdefghi".
  [Theory]
  [InlineData("", 1, "113145fb", "6e155fad26900be1", "32fedb100c79ad58f07ff764")]
  [InlineData("a", 3, "3b91d102", "44b5cb542f220104", "185e4fe905cba7bd85e4c2dc")]
  [InlineData("a", 1024, "599b350b", "26bf2f5d60118bd9", "7a54abe04af82d60fb298c3c")]
  [InlineData("a", 32768, "58dcf532", "27f8ef643b0d118d", "7b136bd911e4b734286ef2be")]
  [InlineData("abc", 1, "abf3a3a0", "d4d7b9f6bd4fbfcf", "883c3d4b97a61976ffcf2323")]
  [InlineData("abc", 500, "abeb3c8b", "d4cf26ddefd5c01a", "8824a260c53c66a36c9260a6")]
  public void TagsMatchTheRfcVectors(string unit, int times, string tag32, string tag64, string tag96) {
    byte[] message = Encoding.ASCII.GetBytes(new StringBuilder().Insert(0, unit, times).ToString());
    Assert.Equal(tag32, Tag(message, 32));
    Assert.Equal(tag64, Tag(message, 64));
    Assert.Equal(tag96, Tag(message, 96));
  }

  private static string Tag(byte[] message, int bits) {
    Umac umac = new Umac();
    umac.Initialize(Encoding.ASCII.GetBytes("abcdefghijklmnop"), bits);
    // Fed in two parts, as the transport feeds a packet and then its MAC input.
    umac.Update(message, 0, message.Length / 2);
    umac.Update(message, message.Length / 2, message.Length - message.Length / 2);
    umac.SetNonce(Encoding.ASCII.GetBytes("bcdefghi"));
    return ArrayHelper.jR(umac.GetTag());
  }
}
}
