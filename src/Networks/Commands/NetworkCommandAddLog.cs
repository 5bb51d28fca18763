/*
 * Carries one log message from a slave's running test back to the master. The master looks for the
 * test result that matches both the connection identifier and the product command identifier, then
 * appends the message to that test's log. If no result matches, the message is dropped.
 */
using System;
using System.Linq;
using EVVOLOR.Base.Tests;
using EVVOLOR.Core;

namespace EVVOLOR.Networks.Commands
{
  [Serializable]
  public class NetworkCommandAddLog : NetworkCommand
  {
    internal Guid ConnectionInfoID { get; private set; }

    internal Guid ProductCommandID { get; private set; }

    private string Message { get; set; }


    public NetworkCommandAddLog(string DestinationIP, Guid connectionInfoID, Guid productCommandID, string message) : base(
      NetworkCommandEnum.TestProgress, DestinationIP)
    {
      ConnectionInfoID = connectionInfoID;
      ProductCommandID = productCommandID;
      Message = message;
    }

    public override void Do(BaseWindow _window)
    {
      // Only a master window acts on this command; on any other window Do does nothing.
      if (_window is MasterWindow mw)
      {
        var test = mw.TestResults.Where(r => r.ConnectionInfoID == ConnectionInfoID && r.ProductCommandID == ProductCommandID).FirstOrDefault();

        if (test != null)
        {
          mw.AddLog(test.BaseTest, ConnectionInfoID, Message);
        }
      }
    }
  }
}
