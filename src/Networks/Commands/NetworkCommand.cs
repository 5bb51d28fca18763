/*
 * Defines the serializable base for commands passed between master and slave windows. Each command
 * carries its kind, the destination address it was built for, a sender address, and the host name,
 * and subclasses act on a receiving window through Do.
 */
using System;
using System.Net;
using EVVOLOR.Core;

namespace EVVOLOR.Networks.Commands
{
  [Serializable]
  public abstract class NetworkCommand
  {
    public NetworkCommandEnum Type { get; protected set; }

    public string DestinationIP { get; }

    /// <summary>
    /// The constructor leaves SourceIP unset, so senders assign it; the replies built in
    /// NetworkCommandTestRun set it with an initializer.
    /// </summary>
    public string SourceIP { get; set; } 

    public string Hostname { get; set; }

    protected NetworkCommand(NetworkCommandEnum type, string destinationIP)
    {
      Type = type;
      DestinationIP = destinationIP;
      Hostname = Dns.GetHostName();
    }

    public abstract void Do(BaseWindow window);
  }

    public enum NetworkCommandEnum
    {
        Search,
        Ready,
        CloseSlave,
        CloseMaster,
        TestRun,
        TestStop,
        TestProgress,
        TestResult,
    }

    [Serializable]
    public enum NetworkCommandParameterType
    {
        PublicKey = 1,
        SessionKey = 2
    }
}
