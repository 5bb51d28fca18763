using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using EVVOLOR.Base.Core;
using EVVOLOR.Base.Tests;
using EVVOLOR.Networks;
using EVVOLOR.Networks.Commands;
using EVVOLOR.Properties;

namespace EVVOLOR.ViewModels
{
    /// <summary>
    /// Adds a worker by host name or address from the master's Add New dialog.
    /// </summary>
    public class SlaveController
    {
        private readonly EVVOLORContext Context;
        private readonly UdpProtocolHelper udpProtocol;

        public SlaveController(EVVOLORContext context, UdpProtocolHelper udpProtocol)
        {
            Context = context;
            this.udpProtocol = udpProtocol;
        }

        /// <summary>
        /// Adds a row for the machine's IPv4 address and asks it to answer Ready, which connects the
        /// row. Returns null with errorMessage set when the input cannot be used.
        /// </summary>
        public bool? AddSlave(string hostnameOrIP, ProductRole role, ref string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(hostnameOrIP))
            {
                errorMessage = Resources.Error_HostnameOrIPAddresssMustHaveAValue;
                return null;
            }
            if (role == null)
            {
                errorMessage = Resources.Error_RoleMustHaveAValue;
                return null;
            }
            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(hostnameOrIP.Trim());
            }
            catch (Exception ex) when (ex is SocketException || ex is ArgumentException)
            {
                errorMessage = Resources.Error_HostnameOrIPAddresssInvalid;
                return null;
            }
            var ip = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (ip == null)
            {
                errorMessage = Resources.Error_HostnameDoesNotHaveIPv4Address;
                return null;
            }
            // The worker answers with a plain Ready, which the listener can read only while no row
            // of that address holds a session key; the Ready then gives each of them the new key.
            foreach (var slave in Context.Slaves.Where(s => s.IPAddress.ToString() == ip.ToString()))
            {
                slave.IsConnected = false;
                slave.SessionKey = null;
            }
            Context.Slaves.Add(new ConnectionInfo
            {
                Hostname = NetworkHelper.GetHostName(ip) ?? hostnameOrIP.Trim(),
                IPAddress = ip,
                Port = Context.Port,
                ProductRole = role,
                IsConnected = false
            });
            udpProtocol.Send(new NetworkCommandSearch(Context.AsymmetricKeys.PublicKey, ip.ToString(), null), Context.Port);
            return true;
        }
    }
}
