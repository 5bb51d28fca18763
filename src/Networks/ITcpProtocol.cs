/*
 * TCP transport contract. It is started with the context and a command manager, stopped, used to
 * send a command to a port with an optional source address and session key, and reports failures
 * through Error.
 */
using EVVOLOR.Base.Core;
using EVVOLOR.Commands;
using EVVOLOR.Networks.Commands;
using System;
using System.Net;

namespace EVVOLOR.Networks
{
    public interface ITcpProtocol
    {
        void Start(EVVOLORContext context, CommandsManager commands);

        void Stop();

        SendProtocolResult Send(NetworkCommand networkCommand, int port, bool notWaitResult = false, IPAddress from = null, SymmetricKey sessionKey = null);

        event EventHandler<ProtocolErrorEventArgs> Error;
    }
}
