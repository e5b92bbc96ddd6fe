/*
 * Reads the optional --artnet-target argument and returns its address, or null when the flag is
 * absent. A repeated flag, a missing value or anything other than a canonical unicast IPv4 address
 * throws ArgumentException.
 */
using System.Net;
using System.Net.Sockets;

namespace ZendaVia.Light.Output;

internal static class ReceiverOption
{
  public static string? Parse(string[] args)
  {
    if (args.Count(a => a == "--artnet-target") > 1)
    {
      throw new ArgumentException("Specify only one Art-Net receiver.");
    }
    var idx = Array.IndexOf(args, "--artnet-target");
    if (idx < 0)
    {
      return null;
    }
    // The address must directly follow the flag. A first octet of 0 or of 224 and above, or a last
    // octet of 255, is rejected.
    if (idx + 1 >= args.Length ||
      !IPAddress.TryParse(args[idx + 1], out var address) ||
      address.AddressFamily != AddressFamily.InterNetwork ||
      address.ToString() != args[idx + 1] ||
      address.GetAddressBytes()[0] is >= 224 or 0 ||
      address.GetAddressBytes()[3] == 255)
    {
      throw new ArgumentException(
        "Use one explicit unicast IPv4 Art-Net receiver address.");
    }
    return address.ToString();
  }
}
