/*
 * Tells a slave that a master has gone away. On the dispatcher thread, the slave removes the
 * master whose address text equals SourceIP and refreshes its master display. A master window
 * ignores the command, and an unknown sender changes nothing.
 */
using System;
using System.Linq;
using System.Windows;
using EVVOLOR.Core;

namespace EVVOLOR.Networks.Commands
{
  [Serializable]
  public class NetworkCommandCloseMaster : NetworkCommand
  {
    public NetworkCommandCloseMaster(string destinationIP) : base(NetworkCommandEnum.CloseMaster, destinationIP)
    {
    }

    public override void Do(BaseWindow _window)
    {
      if (_window is SlaveWindow w)
      {
        // Invoke runs the removal synchronously on the application's dispatcher thread.
        Application.Current.Dispatcher.Invoke(new Action(() =>
        {
          // Remove from Masters
          if (w.Context.Masters != null)
          {
            var master = w.Context.Masters.FirstOrDefault(r => r.IPAddress.ToString() == SourceIP);

            if (master != null)
            {
              w.Context.Masters.Remove(master);

              w.ReloadMaster();
            }
          }
        }));
      }
    }
  }
}
