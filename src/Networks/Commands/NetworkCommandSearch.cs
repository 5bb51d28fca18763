/*
 * Carries the master's discovery message, broadcast by default, with its public key and an
 * optional IPv6 address. A slave that receives it from an address that is not one of its own IPv4
 * addresses generates a session key. It sends back a NetworkCommandReady with that key encrypted
 * under the master's public key. Only if that send succeeds does it replace its master list with a
 * single entry for the sender and refresh the display.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EVVOLOR.Base.Core;
using EVVOLOR.Core;

namespace EVVOLOR.Networks.Commands
{
  [Serializable]
  public class NetworkCommandSearch : NetworkCommand
  {
    private string _publicKey;

    private string _IPv6;

    public NetworkCommandSearch(string publicKey, string destinationIP, System.Net.IPAddress ipV6) : base(
      NetworkCommandEnum.Search, destinationIP)
    {
      SetPublicKey(publicKey);

      // The IPv6 address travels as text, and a null address stays null.
      _IPv6 = ipV6 ==null? null : ipV6.ToString();
    }

    public NetworkCommandSearch(string publicKey, System.Net.IPAddress ipV6) : this(publicKey,
      System.Net.IPAddress.Broadcast.ToString(), ipV6)
    {
    }

    private void SetPublicKey(string publicKey)
    {
      _publicKey = publicKey;
    }

    public override void Do(BaseWindow _window)
    {
      // Do returns at once; the work runs on a pool task and then on the dispatcher thread.
      Task.Factory.StartNew(() =>
      {
        // Skipping the machine's own addresses keeps it from answering its own broadcast. A null
        // SourceIP is skipped too.
        if (SourceIP != null &&
            NetworkHelper.GetLocalIp().Contains(System.Net.IPAddress.Parse(SourceIP)) == false)

        {
          var w = (SlaveWindow)_window;

          System.Windows.Application.Current.Dispatcher?.Invoke(new Action(() =>
          {
            var symmetricKey = CryptoHelper.GenerateSymmetricKey();
            var ipV6IPv4 = NetworkHelper.GetIPv6IPv4();
            if (symmetricKey != null &&
                w.tcpProtocol.Send(new NetworkCommandReady(symmetricKey.Encrypt(_publicKey), SourceIP, ipV6IPv4), w.Context.Port, false, null, null).IsSuccess)

            {
              System.Net.IPAddress ipV6 = null;

              // If the IPv6 text is empty or cannot be parsed, the master entry is stored without
              // an IPv6 address.
              if (string.IsNullOrEmpty(_IPv6) ||
                  System.Net.IPAddress.TryParse(_IPv6, out ipV6) == false)
              {
                ipV6 = null;
              }

              w.Context.Masters.Clear();
              w.Context.Masters.Add(new ConnectionInfo
              {
                IsConnected = true,
                IPAddress = System.Net.IPAddress.Parse(SourceIP),
                Port = w.Context.Port,
                Hostname = Hostname,
                PublicKey = _publicKey,
                SessionKey = symmetricKey,
                IPAddressV6 = ipV6,
                ProductRole = w.Context.ProductRoles.FirstOrDefault()
              });

              w.ReloadMaster();
            }
          }));
        }
      });
    }
  }
}
