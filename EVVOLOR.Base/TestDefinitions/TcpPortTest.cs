using EVVOLOR.Base.Core;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace EVVOLOR.Base.Tests
{
    /// <summary>
    /// Checks that the worker can open a TCP connection to the master on the port named by the
    /// parameter "Port".
    /// </summary>
    [Serializable]
    public class TcpPortTest : BaseTest
    {
        /// <summary>
        /// Master-side state: it stays with the master when the test is sent.
        /// </summary>
        [NonSerialized]
        private TcpListener listener;

        /// <summary>
        /// Listens on the port until Dispose. With a missing or wrong port nothing listens and
        /// DoSlave reports it.
        /// </summary>
        public override void DoMaster(EVVOLORContext context, TestArgument argument)
        {
            if (!TryGetPort(out var port))
            {
                return;
            }
            try
            {
                listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
            }
            catch (SocketException)
            {
                // Whatever holds the port already listens on it, so the worker's connection still
                // tells whether the port is reachable.
                listener = null;
            }
        }

        public override TestResult DoSlave(TestArgument argument)
        {
            var result = new TestResult { TestStatus = TestStatusEnum.Failed };
            var portResult = new TestParamsResult("Port") { TestStatus = TestStatusEnum.Failed };
            result.ParamsResult.Add(portResult);
            if (!TryGetPort(out var port))
            {
                portResult.Value = "The parameter Port is missing or is not a port number.";
                AddLog(portResult.Value);
                return result;
            }
            AddLog($"Connecting to {argument.MasterIP}:{port}");
            ChangeProgressPercent(50);
            // The master's timer runs for Timeout from before the test is sent, so the wait ends
            // well inside it and the result reaches the master first.
            var wait = Timeout / 2;
            try
            {
                using (var client = new TcpClient())
                {
                    var connect = client.BeginConnect(argument.MasterIP, port, null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(wait))
                    {
                        portResult.Value = $"No connection to {argument.MasterIP}:{port} within {wait} ms.";
                    }
                    else
                    {
                        client.EndConnect(connect);
                        portResult.Value = port.ToString();
                        portResult.TestStatus = result.TestStatus = TestStatusEnum.Successfull;
                    }
                }
            }
            catch (Exception ex)
            {
                portResult.Value = ex.Message;
            }
            AddLog($"{result.TestStatus}: {portResult.Value}");
            ChangeProgressPercent(100);
            return result;
        }

        public override void Dispose()
        {
            listener?.Stop();
            listener = null;
        }

        private bool TryGetPort(out int port)
        {
            var value = Parameters.FirstOrDefault(p => p.Name == "Port")?.Value;
            return int.TryParse(value, out port) && port > 0 && port <= IPEndPoint.MaxPort;
        }
    }
}
