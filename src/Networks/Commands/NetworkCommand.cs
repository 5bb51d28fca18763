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
}
