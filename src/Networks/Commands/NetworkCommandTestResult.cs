/*
 * Carries a slave test's final result to the master, keyed by connection and product command
 * identifiers. Do passes these to the master's ChangeTestStatus with false as the last argument.
 * On a window that is not a MasterWindow, it does nothing.
 */
using System;
using EVVOLOR.Base.Tests;
using EVVOLOR.Core;

namespace EVVOLOR.Networks.Commands
{
  [Serializable]
  public class NetworkCommandTestResult : NetworkCommand
  {
    #region Private Properties

    internal Guid ConnectionInfoID { get; private set; }

    internal Guid ProductCommandID { get; private set; }

    internal TestResult Result { get; private set; }

    #endregion

    public NetworkCommandTestResult(string DestinationIP, Guid connectionInfoID, Guid productCommandID, TestResult result) : base(
      NetworkCommandEnum.TestResult, DestinationIP)
    {
      ConnectionInfoID = connectionInfoID;
      ProductCommandID = productCommandID;
      Result = result;
    }

    public override void Do(BaseWindow _window)
    {
      (_window as MasterWindow)?.ChangeTestStatus(
        ConnectionInfoID,
        ProductCommandID,
        Result,
        false);
    }
  }
}
