/*
 * Checks Logging through the files it writes. A worker's file for one run holds the header,
 * parameter, message, end and closing lines, and text with braces comes out unchanged. EndTest
 * writes no file for a worker with the no-role resource as its role, and WriteCommonText appends
 * to logs\error.txt under the base directory. Each role name carries a new Guid, so every test
 * gets a new file that it can delete afterwards.
 */
using System;
using System.IO;
using System.Net;
using EVVOLOR.Base.Core;
using EVVOLOR.Base.Tests;
using EVVOLOR.Core;
using Xunit;

namespace EVVOLOR.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// Every worker here sits on the loopback address, so only the role name tells their log
        /// files apart.
        /// </summary>
        private static ConnectionInfo Slave(string role)
        {
            return new ConnectionInfo { IPAddress = IPAddress.Loopback, Hostname = "worker", ProductRole = new ProductRole { Name = role } };
        }

        [Fact]
        public void ARunWritesHeaderEntriesAndClosingLine()
        {
            var logging = new Logging();
            var slave = Slave("Role " + Guid.NewGuid());
            var test = new TcpPortTest();
            test.Parameters.Add(new ProductCommandParameter { Name = "Port", Value = "5100" });
            var result = new TestResult { TestStatus = TestStatusEnum.Successfull };
            result.ParamsResult.Add(new TestParamsResult("Port") { TestStatus = TestStatusEnum.Successfull, Value = "5100" });
            // The path is taken before the run, so the finally can delete the file even when an
            // assertion fails.
            var path = logging.GetFileLog(slave);
            try
            {
                logging.Start("Sample product 1.0");
                logging.StartTest(test, slave);
                logging.AddMessage(test, slave, "connecting");
                logging.EndTest(result, "TcpPortTest", slave);
                logging.End();

                var text = File.ReadAllText(path);
                // The expected strings give the file's layout: tabs after the [Product], [Role]
                // and [end] labels, parameters as name = value, and results as name =
                // [status]value.
                Assert.Contains("COMMANDS RUNNING", text);
                Assert.Contains("[Product]\tSample product 1.0", text);
                Assert.Contains("[Role]\t\t" + slave.ProductRole.Name, text);
                Assert.Contains("Port = 5100", text);
                Assert.Contains("connecting", text);
                Assert.Contains("[end]\t\tTcpPortTest", text);
                // The status appears by its enum name, spelling included.
                Assert.Contains("Port = [Successfull]5100", text);
                Assert.Contains("COMMANDS CLOSED", text);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void TextWithBracesIsWrittenAsItIs()
        {
            var logging = new Logging();
            // The braces in the role, the product and the message must come out literally. Passed
            // through a composite format, "{0}" would be replaced or would throw.
            var slave = Slave("{Role} " + Guid.NewGuid());
            var path = logging.GetFileLog(slave);
            var error = "{error} " + Guid.NewGuid();
            try
            {
                logging.Start("{Sample} product");
                logging.AddMessage(new TcpPortTest(), slave, "{0} connecting");
                logging.End();
                // A separate Logging writes to the shared error file with no run started.
                new Logging().WriteCommonText(error);

                var text = File.ReadAllText(path);
                Assert.Contains("[Product]\t{Sample} product", text);
                Assert.Contains("[Role]\t\t" + slave.ProductRole.Name, text);
                Assert.Contains("{0} connecting", text);
                Assert.Contains(error, File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + @"logs\" + "error.txt"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void EndTestSkipsAWorkerWithThePlaceholderRole()
        {
            var logging = new Logging();
            var slave = Slave(Properties.Resources.Ddl_ItemText_NoRoleSelected);
            // Deleting the file first makes the final check depend on this run alone.
            File.Delete(logging.GetFileLog(slave));

            logging.Start("Sample product 1.0");
            logging.EndTest(new TestResult { TestStatus = TestStatusEnum.Failed }, "TcpPortTest", slave);
            logging.End();

            Assert.False(File.Exists(logging.GetFileLog(slave)));
        }

        [Fact]
        public void WriteCommonTextAppendsToErrorTxt()
        {
            var path = AppDomain.CurrentDomain.BaseDirectory + @"logs\" + "error.txt";
            var first = Guid.NewGuid().ToString();
            var second = Guid.NewGuid().ToString();

            // Two separate instances both append to the file, so the first text stays and comes
            // before the second.
            new Logging().WriteCommonText(first);
            new Logging().WriteCommonText(second);

            var text = File.ReadAllText(path);
            // IndexOf gives -1 for a missing text. The first test rules out a missing first text,
            // and the second rules out a missing second text or a reversed order.
            Assert.True(text.IndexOf(first) >= 0 && text.IndexOf(first) < text.IndexOf(second));
        }
    }
}
