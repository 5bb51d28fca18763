/*
 * Defines a stop command addressed to the IPv6 loopback address; its Do leaves the window
 * unchanged.
 */
using System;
using EVVOLOR.Core;

namespace EVVOLOR.Networks.Commands
{
  [Serializable]
  public class NetworkCommandTestStop : NetworkCommand
  {
    public NetworkCommandTestStop() : base(NetworkCommandEnum.TestStop, "::1")
    {
    }

    public override void Do(BaseWindow _window)
    {
    }
  }
}
