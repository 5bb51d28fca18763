/*
 * Tells a master that a slave has disconnected. The master marks the slave whose address text
 * equals SourceIP as not connected but keeps its entry in the list.
 */
using System;
using System.Linq;
using EVVOLOR.Base.Core;
using EVVOLOR.Core;

namespace EVVOLOR.Networks.Commands
{
  [Serializable]
  public class NetworkCommandCloseSlave : NetworkCommand
  {
    public NetworkCommandCloseSlave(string destinationIP) : base(NetworkCommandEnum.CloseSlave, destinationIP)
    {
    }

    public override void Do(BaseWindow _window)
    {
      if (_window is MasterWindow w)
      {
        ConnectionInfo slave = w.Context.Slaves.FirstOrDefault(x => x.IPAddress.ToString() == SourceIP);

        if (slave != null)
        {
          slave.IsConnected = false;
        }
      }
    }
  }
}
