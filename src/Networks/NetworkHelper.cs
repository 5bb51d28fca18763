/*
 * Looks up this machine's addresses and names. It finds local addresses of one family through DNS
 * for the machine's host name, builds a per-adapter IPv4-to-IPv6 map from the network interfaces,
 * and shortens host names found by reverse lookup.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace EVVOLOR.Networks
{
  public static class NetworkHelper
  {
    public static IPAddress[] GetLocalIp(AddressFamily addressFamily = AddressFamily.InterNetwork)
    {
      var ipHostInfo = Dns.GetHostEntry(Dns.GetHostName());

      // Returns null rather than an empty array when DNS gives no address list.
      if (ipHostInfo?.AddressList == null) return null;

      return ipHostInfo.AddressList.Where(w => w.AddressFamily == addressFamily).ToArray();
    }

    public static Dictionary<string, IPAddress> GetIPv6IPv4()
    {
      var ipv6ipv4 = new Dictionary<string, IPAddress>();

      foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
      {
        var uniCast = adapter.GetIPProperties()?.UnicastAddresses?.ToList();

        if (uniCast != null)
        {
          IPAddress ipV4 = null;
          IPAddress ipV6 = null;

          foreach (var addr in uniCast)
          {
            // Within each adapter, the last IPv4 and the last IPv6 unicast address win, so an
            // adapter with several of either keeps only the final one.
            if (addr?.Address?.AddressFamily == AddressFamily.InterNetwork)
            {
              ipV4 = addr.Address;
            }

            if (addr?.Address?.AddressFamily == AddressFamily.InterNetworkV6)
            {
              ipV6 = addr.Address;
              // Clearing the scope id makes the address print without a %zone suffix.
              ipV6.ScopeId = 0;
            }
          }

          // The first adapter that reports a given IPv4 address keeps the key. An adapter with
          // IPv4 but no IPv6 maps to null.
          if (ipV4 != null && ipv6ipv4.ContainsKey(ipV4.ToString()) == false)
          {
            ipv6ipv4.Add(ipV4.ToString(), ipV6);
          }
        }
      }

      return ipv6ipv4;
    }

    public static IPAddress GetIPv6ByIPv4(IPAddress ipV4)
    {
      if (ipV4 == null) return null;

      // The whole adapter map is rebuilt on each call.
      var ipv6ipv4 = GetIPv6IPv4();

      ipv6ipv4.TryGetValue(ipV4.ToString(), out var ipV6);

      return ipV6;
    }

    public static string GetHostName(IPAddress ipAddress)
    {
      try
      {
        var entry = Dns.GetHostEntry(ipAddress);

        var domainIndex = entry.HostName.IndexOf('.');

        // Keeps the text before the first dot, so "host.lan" gives "host". A name with no dot, or
        // one that starts with a dot, is returned whole.
        return domainIndex > 0 ? entry.HostName.Substring(0, domainIndex) : entry.HostName;

      }
      catch (SocketException)
      {
      }

      // A failed lookup that throws SocketException ends here with null; other exception types
      // propagate.
      return null;
    }
  }
}
