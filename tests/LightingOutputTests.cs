/*
 * Drives LightingOutput on a clock and a send delegate of the test's own: the frame lease, stop on
 * dispose or on a failed send, pairing attempts and code expiry, the batch bounds and Encode.
 */
using System.Net;
using System.Net.Sockets;

namespace ZendaVia.Light.Output.Tests;

public sealed class LightingOutputTests
{
  const string Origin = LightingOutput.LocalOrigin;
  /// <summary>
  /// A new core session id for each test, so one test's pairing never matches another's.
  /// </summary>
  readonly string core = Guid.NewGuid().ToString();
  readonly List<byte[]> sent = [];
  /// <summary>
  /// The clock runs in milliseconds: the tests step it by 2000 for the lease and by 120000 for the
  /// two-minute code lifetime.
  /// </summary>
  double clock;
  /// <summary>
  /// Makes only the next Send throw, because Send clears the flag before it throws.
  /// </summary>
  bool failNextSend;
  readonly LightingOutput output;

  /// <summary>
  /// xUnit builds a new class instance for each test, so every test starts with its own output, an
  /// empty sent list and a clock at zero.
  /// </summary>
  public LightingOutputTests() => output = new LightingOutput(Send, () => clock, () => ["127.0.0.1"]);

  void Send(byte[] packet, IPAddress address)
  {
    if (failNextSend)
    {
      failNextSend = false;
      throw new SocketException((int)SocketError.NetworkUnreachable);
    }
    sent.Add(packet);
  }

  static UniverseFrame Frame(int universe, int level = 0) =>
    new(universe, Enumerable.Repeat(level, 512).ToArray());

  LightingSession Armed()
  {
    var s = output.Pair(Origin, output.LocalPairingCode(), "Show", core);
    output.Arm(Origin, s.Token, s.Epoch, s.ShowId, s.CoreSessionId, "127.0.0.1", true);
    return s;
  }

  void Frames(LightingSession s, long revision, params UniverseFrame[] frames) =>
    output.Frames(Origin, s.Token, s.Epoch, s.ShowId, s.CoreSessionId, revision, frames);

  /// <summary>
  /// Status returns an object whose reason property is read by reflection, so a renamed property
  /// fails here with a null.
  /// </summary>
  string Reason()
  {
    var status = output.Status();
    return (string)status.GetType().GetProperty("reason")!.GetValue(status)!;
  }

  /// <summary>
  /// Service.Describe turns each packet into "universe:ch1,ch2,ch3".
  /// </summary>
  string[] Sent() => sent.Select(Service.Describe).ToArray();

  [Fact]
  public void The_frame_lease_stops_output_with_zeros_and_revokes_the_session()
  {
    var s = Armed();
    Frames(s, 1, Frame(1, 200));
    // At exactly 2000 ms after the frame, Tick still sends nothing.
    clock += 2000;
    output.Tick();
    Assert.Single(sent);
    // One millisecond later the lease has lapsed, and Tick sends zeros for universe 1.
    clock += 1;
    output.Tick();
    Assert.Equal(["1:200,200,200", "1:0,0,0"], Sent());
    Assert.StartsWith("Core frame lease expired", Reason());
    Assert.Throws<InvalidOperationException>(() => output.Renew(Origin, s.Token, s.Epoch, s.ShowId, s.CoreSessionId));
  }

  [Fact]
  public void Dispose_sends_zeros_once_and_refuses_later_calls()
  {
    var s = Armed();
    Frames(s, 1, Frame(2, 9));
    output.Dispose();
    // A second Dispose must add no packets, so the list still holds the frame and a single zero
    // packet.
    output.Dispose();
    Assert.Equal(["2:9,9,9", "2:0,0,0"], Sent());
    Assert.Throws<ObjectDisposedException>(() => output.Status());
  }

  [Fact]
  public void A_send_that_throws_stops_output_and_zeroes_every_universe_that_may_be_lit()
  {
    var s = Armed();
    Frames(s, 1, Frame(1, 5));
    failNextSend = true;
    // The packet for universe 2 throws before it is recorded. Zeros then follow for universe 1,
    // which was lit, and for universe 2, whose send may have reached the wire.
    Assert.Throws<SocketException>(() => Frames(s, 2, Frame(2, 6)));
    Assert.Equal(["1:5,5,5", "1:0,0,0", "2:0,0,0"], Sent());
    Assert.Equal("UDP send failed; re-pair required", Reason());
    Assert.Throws<InvalidOperationException>(() => Frames(s, 3, Frame(2, 6)));
  }

  [Fact]
  public void Pairing_allows_five_attempts_per_code_and_a_code_lapses_after_two_minutes()
  {
    var code = output.LocalPairingCode();
    // Five wrong codes use up the code, so the right code is refused after them.
    for (var i = 0; i < 5; i++)
    {
      Assert.Throws<InvalidOperationException>(() => output.Pair(Origin, "wrong", "Show", core));
    }
    Assert.Throws<InvalidOperationException>(() => output.Pair(Origin, code, "Show", core));
    // At 119999 ms the code still holds. At 120000 ms LocalPairingCode hands out a new one.
    clock += 119999;
    Assert.Equal(code, output.LocalPairingCode());
    clock += 1;
    var fresh = output.LocalPairingCode();
    // The fresh code was issued at 120000 ms, so at 240000 ms it has lapsed too.
    clock += 120000;
    Assert.Throws<InvalidOperationException>(() => output.Pair(Origin, fresh, "Show", core));
    var s = output.Pair(Origin, output.LocalPairingCode(), "Show", core);
    Assert.Equal(Origin, s.Origin);
    // A valid code from another origin is still refused.
    Assert.Throws<InvalidOperationException>(() => output.Pair("http://127.0.0.1:8080", output.LocalPairingCode(), "Show", core));
  }

  [Fact]
  public void A_batch_holds_one_to_fifteen_distinct_universes_at_a_rising_revision()
  {
    var s = Armed();
    // Revision 1 sends one packet for each of the 15 universes.
    Frames(s, 1, Enumerable.Range(1, 15).Select(u => Frame(u)).ToArray());
    // Each refused batch: no frames, 16 universes, a repeated universe, and revision 1 again,
    // which is not above the last revision.
    Assert.Throws<InvalidOperationException>(() => Frames(s, 2));
    Assert.Throws<InvalidOperationException>(() => Frames(s, 2, Enumerable.Range(1, 16).Select(u => Frame(u)).ToArray()));
    Assert.Throws<InvalidOperationException>(() => Frames(s, 2, Frame(1), Frame(1)));
    Assert.Throws<InvalidOperationException>(() => Frames(s, 1, Frame(1)));
    // Still 15, so none of the refused batches sent a packet.
    Assert.Equal(15, sent.Count);
  }

  [Fact]
  public void Encode_builds_the_ArtDmx_header_and_channel_bytes()
  {
    var channels = new int[512];
    channels[0] = 255;
    channels[511] = 1;
    // Universe 257 is one-based, so it is 256 on the wire, little-endian 0,1. The header holds
    // opcode bytes 0x00,0x50, version 0,14, sequence 7, physical 0, that universe, then length 512
    // big-endian 2,0. The channels follow: 18 + 512 = 530 bytes, and channel 512 lands at index
    // 529.
    var p = LightingOutput.Encode(new UniverseFrame(257, channels), 7);
    Assert.Equal(530, p.Length);
    Assert.Equal("Art-Net\0"u8.ToArray(), p[..8]);
    Assert.Equal(new byte[] { 0x00, 0x50, 0, 14, 7, 0, 0, 1, 2, 0, 255 }, p[8..19]);
    Assert.Equal(1, p[529]);
  }

  /// <summary>
  /// Each row breaks one rule while 1, 512, 0 and 1 stand valid: universe 0 or 32769, 511 channels,
  /// level -1 or 256, or sequence 0.
  /// </summary>
  [Theory]
  [InlineData(0, 512, 0, 1)]
  [InlineData(32769, 512, 0, 1)]
  [InlineData(1, 511, 0, 1)]
  [InlineData(1, 512, -1, 1)]
  [InlineData(1, 512, 256, 1)]
  [InlineData(1, 512, 0, 0)]
  public void Encode_refuses_bad_universes_lengths_levels_and_sequence_zero(int universe, int length, int level, byte sequence) =>
    Assert.Throws<InvalidOperationException>(() => LightingOutput.Encode(new UniverseFrame(universe, Enumerable.Repeat(level, length).ToArray()), sequence));
}
