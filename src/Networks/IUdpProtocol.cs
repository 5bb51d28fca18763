using EVVOLOR.Commands;
using EVVOLOR.Networks.Commands;
using System;
using System.Net;

namespace EVVOLOR.Networks
{
    /// <summary>
    /// UDP transport contract. It is started with a command manager and a port, sends commands to a
    /// port, and reports failures through Error.
    /// </summary>
    public interface IUdpProtocol
    {
        void Start(CommandsManager commands, int port);
        void Stop();
        void Send(NetworkCommand networkCommand, int port, IPEndPoint from = null);
        event EventHandler<ProtocolErrorEventArgs> Error;
    }
}
