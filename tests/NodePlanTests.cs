/*
 * The node simulator's sACN header and its refusals of a node plan, and the --artnet-target rules
 * of ReceiverOption.
 */
namespace ZendaVia.Light.Output.Tests;

public sealed class NodePlanTests
{
  /// <summary>
  /// One universe-1 frame with every channel at 42.
  /// </summary>
  static readonly UniverseFrame[] Frames = [new(1, Enumerable.Repeat(42, 512).ToArray())];

  /// <summary>
  /// Defaults give an Art-Net output port on wire 0. The fixed arguments are source universe 1 and
  /// priority 150.
  /// </summary>
  static NodePort Port(int port, string protocol = "artnet", int wire = 0, string direction = "output") =>
    new(port, direction, protocol, 1, wire, 150);

  /// <summary>
  /// With no ports given, a node gets four output ports on wires 0 to 3.
  /// </summary>
  static OutputNode Node(string id, string ip, params NodePort[] ports) =>
    new(id, "Node " + id, ip, ports.Length > 0 ? ports : [Port(1, wire: 0), Port(2, wire: 1), Port(3, wire: 2), Port(4, wire: 3)]);

  static SimulatedNodePacket[] Preview(params OutputNode[] nodes) =>
    NodePacketSimulator.Preview(new NodePlan("zendavia-light.node-plan/1", "Show", nodes), "Show", Frames);

  [Fact]
  public void The_sACN_packet_carries_the_E131_layers_priority_and_universe()
  {
    // Only port 1 is an output, so a single packet comes back. Its wire universe 63999 is 0xF9FF.
    var p = Preview(Node("a", "192.0.2.20", Port(1, "sacn", 63999), Port(2, "sacn", 1, "disabled"), Port(3, "sacn", 2, "input"), Port(4, "sacn", 3, "disabled"))).Single().Data;
    Assert.Equal(638, p.Length);
    Assert.Equal(new byte[] { 0, 16, 0, 0 }, p[..4]);
    Assert.Equal("ASC-E1.17\0\0\0"u8.ToArray(), p[4..16]);
    // Root layer flags and length 0x726e: 0x26e = 622 = 638 − 16. Vector 4 follows.
    Assert.Equal(new byte[] { 0x72, 0x6e, 0, 0, 0, 4 }, p[16..22]);
    // Framing layer flags and length 0x7258: 0x258 = 600 = 638 − 38. Vector 2 follows.
    Assert.Equal(new byte[] { 0x72, 0x58, 0, 0, 0, 2 }, p[38..44]);
    Assert.Equal("ZendaVia Light SIMULATOR ONLY"u8.ToArray(), p[44..73]);
    // The bytes are priority 150, sync address 0, sequence 1, options 0 and universe 0xF9FF. Then
    // come the DMP layer header, 0x0201 = 513 values (start code plus 512 channels), start code 0,
    // and the first channel at 42.
    Assert.Equal(new byte[] { 150, 0, 0, 1, 0, 0xf9, 0xff, 0x72, 0x0b, 2, 0xa1, 0, 0, 0, 1, 2, 1, 0, 42 }, p[108..127]);
  }

  [Fact]
  public void A_plan_with_repeats_misnumbered_ports_a_conflict_or_a_bad_IP_is_refused()
  {
    // Refused in turn: a repeated id, a shared IP, ports out of order, three ports, an input on
    // wire 0 where port 1 outputs, a leading-zero octet, a .255 address and a multicast address.
    OutputNode[][] refused =
    [
      [Node("a", "192.0.2.20"), Node("a", "192.0.2.21")],
      [Node("a", "192.0.2.20"), Node("b", "192.0.2.20")],
      [Node("a", "192.0.2.20", Port(2), Port(1, wire: 1), Port(3, wire: 2), Port(4, wire: 3))],
      [Node("a", "192.0.2.20", Port(1), Port(2, wire: 1), Port(3, wire: 2))],
      [Node("a", "192.0.2.20", Port(1), Port(2, direction: "input"), Port(3, wire: 2), Port(4, wire: 3))],
      [Node("a", "192.0.2.020")],
      [Node("a", "192.0.2.255")],
      [Node("a", "239.0.0.1")],
    ];
    foreach (var nodes in refused)
    {
      Assert.Throws<InvalidOperationException>(() => Preview(nodes));
    }
    // A disabled port may share wire 0 and an input may sit on its own wire. Only port 1 outputs,
    // so one packet comes back.
    Assert.Single(Preview(Node("a", "192.0.2.20", Port(1), Port(2, direction: "disabled"), Port(3, wire: 2, direction: "input"), Port(4, wire: 3, direction: "disabled"))));
  }

  [Theory]
  [InlineData(null, "--no-browser")]
  [InlineData("127.0.0.1", "--artnet-target", "127.0.0.1")]
  [InlineData("throws", "--artnet-target")]
  [InlineData("throws", "--artnet-target", "127.0.0.1", "--artnet-target", "127.0.0.1")]
  [InlineData("throws", "--artnet-target", "127.1")]
  [InlineData("throws", "--artnet-target", "0.1.2.3")]
  [InlineData("throws", "--artnet-target", "224.0.0.1")]
  [InlineData("throws", "--artnet-target", "127.0.0.255")]
  [InlineData("throws", "--artnet-target", "::1")]
  public void ReceiverOption_takes_one_canonical_unicast_IPv4_address(string? expected, params string[] args)
  {
    // "throws" marks rows that must fail, and null is the result when the option is absent.
    if (expected == "throws")
    {
      Assert.Throws<ArgumentException>(() => ReceiverOption.Parse(args));
    }
    else
    {
      Assert.Equal(expected, ReceiverOption.Parse(args));
    }
  }
}
