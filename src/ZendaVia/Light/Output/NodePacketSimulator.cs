/*
 * Validates a node plan and its source frames against fixed bounds, then turns each output port
 * into the packet that node would send, with no network I/O. Preview rejects the whole request
 * before building anything. It checks plan identity and size first, then each node's IP and four
 * numbered ports against conflict sets shared across all nodes, then the frames. Art-Net bytes
 * come from LightingOutput.Encode and sACN bytes from Sacn. Each result is paired with the node
 * address and that protocol's UDP port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZendaVia.Light.Output;

internal sealed record SimulatedNodePacket(
  string NodeId,
  int Port,
  string Ip,
  int UdpPort,
  string Protocol,
  int SourceUniverse,
  int WireUniverse,
  byte[] Data);

internal static class NodePacketSimulator
{
  public static SimulatedNodePacket[] Preview(
    NodePlan? plan,
    string showId,
    UniverseFrame[] frames)
  {
    if (plan is null ||
      plan.Schema != "zendavia-light.node-plan/1" ||
      plan.ShowId != showId ||
      plan.Nodes is null ||
      plan.Nodes.Length > 8 ||
      frames is null ||
      frames.Length > 15)
    {
      throw new InvalidOperationException(
        "Invalid bounded node simulation request.");
    }

    var nodeIds = new HashSet<string>();
    var ips = new HashSet<string>();
    var outputs = new HashSet<string>();
    foreach (var node in plan.Nodes)
    {
      // Ids and IPs are checked across the whole plan, so a repeat on any later node throws. The
      // ToString comparison accepts only the canonical dotted spelling of the address.
      if (node is null ||
        string.IsNullOrWhiteSpace(node.Id) ||
        node.Id.Length > 64 ||
        !nodeIds.Add(node.Id) ||
        string.IsNullOrWhiteSpace(node.Name) ||
        node.Name.Length > 80 ||
        !IPAddress.TryParse(node.Ip, out var address) ||
        address.AddressFamily != AddressFamily.InterNetwork ||
        address.ToString() != node.Ip ||
        !ips.Add(node.Ip))
      {
        throw new InvalidOperationException(
          "Invalid or duplicate node identity/IP.");
      }
      var bytes = address.GetAddressBytes();
      // Rejects a first octet of 0 or of 224 and above, and any address whose last octet is 255.
      if (bytes[0] == 0 || bytes[0] >= 224 || bytes[3] == 255 ||
        node.Ports is null || node.Ports.Length != 4)
      {
        throw new InvalidOperationException(
          "Unicast IPv4 and exactly four ports required.");
      }
      foreach (var (port, index) in node.Ports.Select((p, i) => (p, i)))
      {
        // Each port's number must equal its 1-based position, so the array reads 1, 2, 3, 4. The
        // allowed wire-universe range depends on protocol: 0 to 32767 for Art-Net, 1 to 63999 for
        // sACN.
        if (port is null ||
          port.Port != index + 1 ||
          port.Direction is not ("disabled" or "input" or "output") ||
          port.Protocol is not ("artnet" or "sacn") ||
          port.SourceUniverse is < 1 or > 32768 ||
          port.Priority is < 0 or > 200 ||
          port.WireUniverse < (port.Protocol == "artnet" ? 0 : 1) ||
          port.WireUniverse > (port.Protocol == "artnet" ? 32767 : 63999))
        {
          throw new InvalidOperationException(
            "Invalid port/direction/protocol/universe.");
        }
        if (port.Direction != "disabled" &&
          !outputs.Add($"{node.Ip}/{port.Protocol}/{port.WireUniverse}"))
        {
          throw new InvalidOperationException(
            "Universe conflict; no source merging enabled.");
        }
      }
    }

    if (frames.Any(f => f is null) ||
      frames.Select(f => f.Universe).Distinct().Count() != frames.Length)
    {
      throw new InvalidOperationException(
        "Duplicate or missing source frame.");
    }
    // The encoded bytes are discarded; every frame goes through Encode once before any packet is
    // built.
    foreach (var frame in frames)
    {
      LightingOutput.Encode(frame, 1);
    }

    var packets = new List<SimulatedNodePacket>();
    foreach (var node in plan.Nodes)
    {
      foreach (var port in node.Ports.Where(
        p => p.Direction == "output"))
      {
        // An output port whose source universe has no frame is skipped without error.
        var source = frames.FirstOrDefault(f => f.Universe == port.SourceUniverse);
        if (source is null)
        {
          continue;
        }
        var data = port.Protocol == "artnet"
          ? LightingOutput.Encode(
            new UniverseFrame(port.WireUniverse + 1, source.Channels),
            1)
          : Sacn(source, port);
        packets.Add(new SimulatedNodePacket(
          node.Id,
          port.Port,
          node.Ip,
          port.Protocol == "artnet" ? 6454 : 5568,
          port.Protocol,
          port.SourceUniverse,
          port.WireUniverse,
          data));
      }
    }
    return packets.ToArray();
  }

  /// <summary>
  /// Builds a fixed 638-byte sACN packet: 126 header bytes followed by 512 channel slots.
  /// </summary>
  static byte[] Sacn(UniverseFrame frame, NodePort route)
  {
    var packet = new byte[638];
    void U16(int o, int v)
    {
      packet[o] = (byte)(v >> 8);
      packet[o + 1] = (byte)v;
    }
    void U32(int o, int v)
    {
      packet[o] = (byte)(v >> 24);
      packet[o + 1] = (byte)(v >> 16);
      packet[o + 2] = (byte)(v >> 8);
      packet[o + 3] = (byte)v;
    }
    U16(0, 16);
    Encoding.ASCII.GetBytes("ASC-E1.17\0\0\0").CopyTo(packet, 4);
    // The low bits carry the length from this offset to the end, here 638 - 16 = 622. The same
    // pattern repeats at offsets 38 and 115.
    U16(16, 0x7000 | (638 - 16));
    U32(18, 4);
    new byte[] {
      0x56,0x69,0x58,0x4c,0x53,0x49,0x4d,0x55,
      0x8c,0x41,0,0,0,0,0,1
    }.CopyTo(packet, 22);
    U16(38, 0x7000 | (638 - 38));
    U32(40, 2);
    Encoding.ASCII.GetBytes("ZendaVia Light SIMULATOR ONLY").CopyTo(packet, 44);
    packet[108] = (byte)route.Priority;
    packet[111] = 1;
    // U16 writes big-endian and keeps only the low 16 bits, so 63999 becomes bytes 0xF9, 0xFF.
    U16(113, route.WireUniverse);
    U16(115, 0x7000 | (638 - 115));
    packet[117] = 2;
    packet[118] = 161;
    U16(121, 1);
    // The count 513 covers the zero start code left at offset 125 plus the 512 channels copied
    // below.
    U16(123, 513);
    for (var channel = 0; channel < 512; channel++)
    {
      // Each channel value is narrowed to a byte, and frame.Channels must hold at least 512
      // entries.
      packet[126 + channel] = (byte)frame.Channels[channel];
    }
    return packet;
  }
}
