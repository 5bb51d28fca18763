/*
 * Reports a slave test's progress percentage to the master. On the dispatcher thread, the master
 * finds the test result that matches both the connection identifier and the product command
 * identifier. It sets the percentage only while that test is InProgress, so progress that arrives
 * after the test has finished leaves its percentage unchanged.
 */
using System;
using System.Linq;
using EVVOLOR.Base.Tests;
using EVVOLOR.Core;

namespace EVVOLOR.Networks.Commands
{
  [Serializable]
  public class NetworkCommandTestProgress : NetworkCommand
  {
    internal Guid ConnectionInfoID { get; private set; }

    internal Guid ProductCommandID { get; private set; } 
  
    private int ProgressPercent { get; set; }

    
    public NetworkCommandTestProgress(string DestinationIP,  Guid connectionInfoID, Guid productCommandID, int progressPercent) : base(
      NetworkCommandEnum.TestProgress, DestinationIP)
    {
      ConnectionInfoID = connectionInfoID;
      ProductCommandID = productCommandID;
      ProgressPercent = progressPercent;
    }

    public override void Do(BaseWindow _window)
    {
      // Non-master windows ignore this command.
      if (_window is MasterWindow mw)
      {
        System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
        {
          var test = mw.TestResults.Where(r => r.ConnectionInfoID == ConnectionInfoID && r.ProductCommandID == ProductCommandID).FirstOrDefault();

          if (test != null && test.Status == TestStatusEnum.InProgress)
          {
            test.ProgressPercent = ProgressPercent;
          }
        }));
      }
    }
  }
}
