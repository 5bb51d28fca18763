/*
 * Runs one test on a slave for the master that sent the command, and streams progress, log lines
 * and the final result back. Do first decides whether the sender must be added to the master list,
 * then picks the master entry whose session key and addresses it will use. It wires the test's
 * events to replies, runs DoSlave synchronously, and sends the result. Every reply targets
 * SourceIP and uses DestinationIP as its own source.
 */
using System;
using System.Linq;
using System.Net;
using EVVOLOR.Base.Tests;
using EVVOLOR.Core;

namespace EVVOLOR.Networks.Commands
{
  [Serializable]
  public class NetworkCommandTestRun : NetworkCommand
  {
    #region Private Properties

    private BaseTest Test { get; set; }

    private Guid ConnectionInfoID { get; set; }

    private Guid ProductCommandID { get; set; }


    #endregion

    #region Startup

    public NetworkCommandTestRun(string destinationIP, BaseTest test, Guid connectionInfoID, Guid productCommandID) : base(NetworkCommandEnum.TestRun,
      destinationIP)
    {
      Test = test;
      ConnectionInfoID = connectionInfoID;
      ProductCommandID = productCommandID;
    }

    public override void Do(BaseWindow _window)
    {
      #region Slaves

      var isRequiredRun = false;

      Base.Core.ConnectionInfo master = null;

      // If no masters are known, the sender is always added. If the sender is already among the
      // known masters, nothing is added and its entry is looked up further down.
      if (_window?.Context.Masters?.Any() == true)
      {
        if (_window.Context.Masters
          .All(m => m.IPAddress.ToString() !=
                    SourceIP))
        {
          var myIPs = NetworkHelper.GetLocalIp();

          // A sender missing from the master list is accepted only when SourceIP is one of this
          // machine's own IPv4 addresses. Any other unknown sender makes Do return without running
          // the test.
          if (myIPs.Any(ii => ii.ToString() == SourceIP))
          {
            // The local sender is added only when some existing master entry already has a local
            // address that differs from SourceIP; otherwise Do returns.
            master = _window.Context.Masters
              .Where(f => myIPs.Contains(f.IPAddress))
              .FirstOrDefault();

            if (master == null)
            {
              return;
            }
            else
            {
              if (master.IPAddress.ToString() == SourceIP)
              {
                return;
              }
              else
              {
                isRequiredRun = true;

                // Reset to null so that the lookup after the dispatcher call picks up the entry
                // just added for SourceIP.
                master = null;
              }
            }
          }
          else
          {
            return;
          }
        }
      }
      else
      {
        isRequiredRun = true;
      }

      if (isRequiredRun == true)
      {
        System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
        {
          var item = new Base.Core.ConnectionInfo
          {
            IsConnected = true,
            IPAddress = IPAddress.Parse(SourceIP),
            Port = _window.Context.Port,
            Hostname = Hostname,
            ProductRole = _window.Context.ProductRoles.FirstOrDefault()
          };

          _window.Context.Masters.Add(item);

          // A slave window refreshes its master display. Any other window instead gives the new
          // entry the IPv6 address mapped to SourceIP.
          if (_window is SlaveWindow)
          {
            (_window as SlaveWindow).ReloadMaster();
          }
          else
          {
            var myIPs = NetworkHelper.GetLocalIp();

            if (myIPs.Any(ii => ii.ToString() == SourceIP))
            {
              item.IPAddressV6 = NetworkHelper.GetIPv6ByIPv4(item.IPAddress);
            }
          }
        }));
      }

      #endregion

      // Replies use this entry's session key. An entry added above has no SessionKey, so its
      // replies pass null as the key.
      master = master ?? _window.Context.Masters?.FirstOrDefault(f => f.IPAddress.ToString() == SourceIP);

      // Attach Event
      EventHandler<ProgressPercentEventArgs> progressPercentHandler = (sender, e) =>
        {
          // Progress
          var cmd = new NetworkCommandTestProgress(SourceIP, ConnectionInfoID, ProductCommandID, e.ProgressPercent)
            { SourceIP = DestinationIP };

          // Each progress event sends from a new pool task, so network sends do not block the test
          // and may complete out of order.
          System.Threading.Tasks.Task.Factory.StartNew(() =>
          {
            _window.tcpProtocol
              .Send(cmd, _window.Context.Port, false, null, master?.SessionKey);
          });
        };

      EventHandler<AddLogEventArgs> addLogHandler = (sender, e) =>
      {
        // Log
        var cmd = new NetworkCommandAddLog(SourceIP, ConnectionInfoID, ProductCommandID, e.Message)
        { SourceIP = DestinationIP };

        System.Threading.Tasks.Task.Factory.StartNew(() =>
        {
          _window.tcpProtocol
            .Send(cmd, _window.Context.Port, false, null, master?.SessionKey);
        });
      };

      Test.OnChangeProgressPercent += progressPercentHandler;

      Test.OnAddLog += addLogHandler;

      // Test Result
      var result = new TestResult { TestStatus = TestStatusEnum.Failed };

      #region Full Run

      try
      {
        result = Test.DoSlave(new TestArgument
        {
          MasterIP = master?.IPAddress,
          MasterIPv6 = master?.IPAddressV6,
          SlaveIP = IPAddress.Parse(DestinationIP),
          SlaveIPv6 = NetworkHelper.GetIPv6ByIPv4(IPAddress.Parse(DestinationIP))
        }) ?? result;
      }
      catch (Exception ex)
      {
        // The cause goes back to the master with the failed result, which logs it.
        result.ParamsResult.Add(new TestParamsResult("Error") { TestStatus = TestStatusEnum.Failed, Value = ex.Message });
      }

      #endregion

      #region Command

      var networkCommandTestResult = new NetworkCommandTestResult(SourceIP, ConnectionInfoID, ProductCommandID, result)
      { SourceIP = DestinationIP };

      // The result send is fire-and-forget as well; Do returns without waiting for it.
      System.Threading.Tasks.Task.Factory.StartNew(() =>
      {
        _window.tcpProtocol.Send(networkCommandTestResult, _window.Context.Port, false, null, master?.SessionKey);

      });

      #endregion

      // The handlers are removed after DoSlave returns, so events the same test raises later are
      // not forwarded.
      Test.OnChangeProgressPercent -= progressPercentHandler;

      Test.OnAddLog -= addLogHandler;
    }



    #endregion
  }
}
