/*
 * Carries the slave's reply to a search: a session key encrypted for the master, plus the slave's
 * IPv4-to-IPv6 address map. On the dispatcher thread, the master decrypts the key with its own
 * private key. It then updates every slave entry whose address matches SourceIP, or adds a new
 * connected entry that takes the first product role. FromIPAddress is set from DestinationIP,
 * which is the master address the slave replied to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using EVVOLOR.Base.Core;
using EVVOLOR.Base.Tests;
using EVVOLOR.Core;

namespace EVVOLOR.Networks.Commands
{
  [Serializable]
  public class NetworkCommandReady : NetworkCommand
  {
    #region Private Property

    private readonly SymmetricKey SessionKey;

    /// <summary>
    /// Keyed by IPv4 address text. The value under SourceIP becomes the slave's IPv6 address, or
    /// null when the map or the key is absent.
    /// </summary>
    private Dictionary<string, IPAddress> IPv6Slave;

    #endregion

    /// <summary>
    /// Create a ready reply carrying the encrypted session key
    /// </summary>
    /// <param name="sessionKey"></param>
    public NetworkCommandReady(SymmetricKey sessionKey, string destinationIP, Dictionary<string, IPAddress> ipV6Slave) : base(
      NetworkCommandEnum.Ready, destinationIP)
    {
      SessionKey = sessionKey;
      IPv6Slave = ipV6Slave;
    }

    public override void Do(BaseWindow _window)
    {
      #region Slave

      // This is a direct cast, so any window that is not a MasterWindow throws
      // InvalidCastException here.
      var w = (MasterWindow)_window;

      System.Windows.Application.Current.Dispatcher?.Invoke(new Action(() =>
      {
        IPAddress ipV6 = null;

        IPv6Slave?.TryGetValue(SourceIP, out ipV6);

        var connectionInfos = w.Context.Slaves.Where(f => f.IPAddress.ToString() == SourceIP).ToList();

        if (connectionInfos.Any())
        {
          //Update
          foreach (var ci in connectionInfos)
          {
            ci.Port = w.Context.Port;
            ci.IsConnected = true;
            ci.SessionKey =
              SessionKey.Decrypt(_window.Context.AsymmetricKeys.PrivateKey);
            ci.PublicKey = null;
            ci.IPAddressV6 = ipV6;
            ci.FromIPAddress = IPAddress.Parse(DestinationIP);
          }
        }
        else
        {
          var slave = new ConnectionInfo
          {
            IsConnected = true,
            IPAddress = IPAddress.Parse(SourceIP),
            FromIPAddress = IPAddress.Parse(DestinationIP),
            Port = w.Context.Port,
            Hostname = Hostname,
            SessionKey = SessionKey.Decrypt(_window.Context.AsymmetricKeys.PrivateKey),
            PublicKey = null,
            IPAddressV6 = ipV6,
            ProductRole = w.Context.ProductRoles.FirstOrDefault()
          };

          w.Context.Slaves.Add(slave);

        }
      }));

      #endregion
    }
  }
}
