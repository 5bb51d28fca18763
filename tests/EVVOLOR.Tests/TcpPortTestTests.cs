/*
 * Checks TcpPortTest over the loopback interface by building a test with a Port parameter, running
 * DoMaster, then connecting with DoSlave, and checking status, logs, progress, error text and
 * timing. Each success case calls DoMaster before DoSlave, and the failure case calls DoSlave
 * alone, so the slave only succeeds once the master side has run. The last case passes the
 * configured test through BinaryFormatter before running the slave.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using EVVOLOR.Base.Core;
using EVVOLOR.Base.Tests;
using Xunit;

// The port tests' loopback connects must not wait on the other test classes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EVVOLOR.Tests
{
    public class TcpPortTestTests
    {
        /// <summary>
        /// Shared by every case, so master and slave both resolve to the local machine.
        /// </summary>
        private static readonly TestArgument Loopback = new TestArgument { MasterIP = IPAddress.Loopback, SlaveIP = IPAddress.Loopback };

        private static int FreePort()
        {
            // Binding to port 0 lets the OS pick an unused port, which is read back and released
            // for the test to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static TcpPortTest Create(string port)
        {
            var test = new TcpPortTest { Timeout = 2000 };
            // The port goes in as text, which lets the failure case pass a value that cannot be
            // parsed.
            test.Parameters.Add(new ProductCommandParameter { Name = "Port", Value = port });
            return test;
        }

        [Fact]
        public void ConnectsToTheMasterAndReportsAsItGoes()
        {
            var logs = new List<string>();
            var progress = new List<int>();
            using (var test = Create(FreePort().ToString()))
            {
                test.OnAddLog += (s, e) => logs.Add(e.Message);
                test.OnChangeProgressPercent += (s, e) => progress.Add(e.ProgressPercent);
                test.DoMaster(new EVVOLORContext(), Loopback);

                Assert.Equal(TestStatusEnum.Successfull, test.DoSlave(Loopback).TestStatus);
            }
            Assert.NotEmpty(logs);
            // Only the final report must be 100; earlier values are not checked.
            Assert.Equal(100, progress[progress.Count - 1]);
        }

        [Fact]
        public void FailsWithTheErrorWhenNothingListensOrThePortIsWrong()
        {
            // The first value is a valid port with no listener, and the second cannot be parsed.
            // Both must fail with a non-empty error in the first result parameter.
            foreach (var port in new[] { FreePort().ToString(), "not a port" })
            {
                using (var test = Create(port))
                {
                    var result = test.DoSlave(Loopback);

                    Assert.Equal(TestStatusEnum.Failed, result.TestStatus);
                    Assert.False(string.IsNullOrEmpty(result.ParamsResult[0].Value));
                }
            }
        }

        [Fact]
        public void GivesUpWellInsideTheMastersTimeoutWhenTheConnectionIsDropped()
        {
            // A listener whose queue is full and never accepts drops new connections, as a
            // firewall would.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // A backlog of 1 plus eight pending connects fills the queue, and the 300 ms sleep
            // gives the connects time to land.
            listener.Start(1);
            var fillers = new List<TcpClient>();
            try
            {
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                for (var i = 0; i < 8; i++)
                {
                    var filler = new TcpClient();
                    filler.BeginConnect(IPAddress.Loopback, port, null, null);
                    fillers.Add(filler);
                }
                Thread.Sleep(300);
                using (var test = Create(port.ToString()))
                {
                    var watch = Stopwatch.StartNew();
                    var result = test.DoSlave(Loopback);

                    Assert.Equal(TestStatusEnum.Failed, result.TestStatus);
                    // With Timeout 2000, the slave must give up in under 1500 ms.
                    Assert.True(watch.ElapsedMilliseconds < test.Timeout * 3 / 4, watch.ElapsedMilliseconds + " ms");
                }
            }
            finally
            {
                fillers.ForEach(f => f.Close());
                listener.Stop();
            }
        }

        [Fact]
        public void RunsOnTheWorkerAfterTheBinaryFormatterTrip()
        {
            using (var test = Create(FreePort().ToString()))
            {
                test.DoMaster(new EVVOLORContext(), Loopback);
                var formatter = new BinaryFormatter();
                using (var stream = new MemoryStream())
                {
                    // Serializing after DoMaster means the deserialized copy must still carry what
                    // DoSlave needs to connect.
                    formatter.Serialize(stream, test);
                    stream.Position = 0;
                    var sent = (BaseTest)formatter.Deserialize(stream);

                    Assert.Equal(TestStatusEnum.Successfull, sent.DoSlave(Loopback).TestStatus);
                }
            }
        }
    }
}
