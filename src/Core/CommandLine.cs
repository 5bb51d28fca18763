/*
 * Runs a product's tests without a window. It takes two arguments: a configuration path and a role
 * name. It parses the configuration into a new context, creates a TestInfo for each command of the
 * matching role, adds local IPv4 addresses as slaves, and then runs each test in-process on
 * loopback, calling both the master and slave sides, with logging through ILogging. Any argument
 * or configuration problem goes to WriteCommonText and ends the run. testResults must be created
 * before InitTest fills it, because DoTest then reads it.
 */
using EVVOLOR.Base.Core;
using EVVOLOR.Base.Interfaces;
using EVVOLOR.Base.Tests;
using EVVOLOR.Networks;
using EVVOLOR.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace EVVOLOR.Core
{
    public class CommandLine
    {
        private readonly string[] args;
        private readonly ILogging loggin;
        private readonly IProductConfigurationReader configurationReader;
        private List<TestInfo> testResults;

        public CommandLine(string[] args, ILogging logging, IProductConfigurationReader configurationReader)
        {
            this.args = args;
            loggin = logging;
            this.configurationReader = configurationReader;
        }

        public void Start()
        {
            // Exactly two arguments are expected, for example {"product.xml", "Slave"}. Any other
            // count logs the usage error.
            if (args != null && args.Length == 2)
            {
                if (string.IsNullOrEmpty(args[1]))
                {
                    loggin.WriteCommonText(Resources.CommandLine_args_error);
                    return;
                }
                // ParseConfig has already logged the reason when it returns null.
                var context = ParseConfig(args[0]);
                if (context is null)
                {
                    return;
                }
                testResults = new List<TestInfo>();
                var role = InitTest(args[1], context);
                if (role != null)
                {
                    DoTest(context, role);
                }
            }
            else
            {
                loggin.WriteCommonText(Resources.CommandLine_args_error);
            }
        }

        private EVVOLORContext ParseConfig(string path)
        {
            if (!string.Equals(Path.GetExtension(path), ".xml", StringComparison.OrdinalIgnoreCase))
            {
                loggin.WriteCommonText(Resources.Error_WrongConfigurationFileFormat);
                return null;
            }
            try
            {
                var config = configurationReader.Reader(path);
                var buildErrors = config.Validate();
                if (buildErrors.Any())
                {
                    loggin.WriteCommonText("• " + string.Join("\n• ", buildErrors.ToArray()));
                    return null;
                }

                // Unlike the window path, no placeholder role is added. The context holds only the
                // configured roles.
                var context = new EVVOLORContext()
                {
                    ProductName = config.Name,
                    ProductVersion = config.Version
                };
                config.Roles.ForEach(d => context.ProductRoles.Add(d));
                return context;
            }
            catch (InvalidOperationException exc)
            {
                var error = exc.Message;
                error += "\n" + exc.InnerException?.Message;
                loggin.WriteCommonText(error);
            }
            catch
            {
                loggin.WriteCommonText(Resources.Error_WrongConfigurationFileFormat);
            }
            return null;
        }

        private ProductRole InitTest(string roleName, EVVOLORContext context)
        {
            // Names are compared ignoring case and surrounding spaces, so " slave " matches
            // "Slave". The first match wins.
            var role = context.ProductRoles.Where(rr => rr.Name.ToLower().Trim() == roleName.ToLower().Trim()).FirstOrDefault();
            if (role is null)
            {
                loggin.WriteCommonText(Resources.CommandLine_args_error);
                return null;
            }
            // If no slave exists yet, each test is keyed to Guid.Empty.
            var slave = context.Slaves.FirstOrDefault();
            foreach (var command in role.Commands)
            {
                var test = new TestInfo(slave?.ConnectionInfoID ?? Guid.Empty, command.ProductCommandID)
                {
                    Name = command.Execute,
                    Description = command.Description,
                    Status = TestStatusEnum.InProgress,
                    IsRunning = true,
                    OnFailShowLink = command.FailShowLink?.Href
                };
                testResults.Add(test);
            }

            // These local slaves get the chosen role, so Logging.EndTest writes for them unless
            // that role's name equals the placeholder name.
            foreach (var ep in NetworkHelper.GetLocalIp(AddressFamily.InterNetwork))
            {
                context.Slaves.Add(new ConnectionInfo
                {
                    IsConnected = true,
                    IPAddress = ep,
                    Port = context.Port,
                    Hostname = System.Net.Dns.GetHostName(),
                    ProductRole = role,
                    IPAddressV6 = NetworkHelper.GetIPv6ByIPv4(ep)
                });
            }

            return role;
        }

        private void DoTest(EVVOLORContext context, ProductRole role)
        {
            // Log entries go to the first slave. With no local IPv4 address it is null, and the
            // Logging calls return without writing.
            var slave = context.Slaves.FirstOrDefault();
            loggin.Start(context.ProductName + " " + context.ProductVersion);
            foreach (var test in testResults)
            {
                // FindTest gives null if the role lacks the command ID or Execute names no test.
                // The test then fails inside the try block, and the run goes on.
                var cmd = BaseTestHelper.FindTest(role.Commands.Where(r => r.ProductCommandID == test.ProductCommandID).FirstOrDefault());
                loggin.StartTest(cmd, slave);
                TestResult result = null;
                try
                {
                    // Both sides run on loopback, with their IPv6 addresses derived from
                    // 127.0.0.1.
                    var argument = new TestArgument
                    {
                        SlaveIP = IPAddress.Parse("127.0.0.1"),
                        MasterIP = IPAddress.Parse("127.0.0.1"),
                        MasterIPv6 = NetworkHelper.GetIPv6ByIPv4(IPAddress.Parse("127.0.0.1")),
                        SlaveIPv6 = NetworkHelper.GetIPv6ByIPv4(IPAddress.Parse("127.0.0.1")),
                        CustomParam = Resources.Ddl_ItemText_NoRoleSelected
                    };
                    // The master side runs first, then the slave side, one after the other with
                    // the same argument.
                    cmd.DoMaster(context, argument);
                    result = cmd.DoSlave(argument);
                    // Any result other than Successfull, including a null result, marks the test
                    // as failed.
                    test.Status = result?.TestStatus == TestStatusEnum.Successfull ? TestStatusEnum.Successfull : TestStatusEnum.Failed;
                }
                catch (Exception ex)
                {
                    // The cause goes to the log before the entry that closes the test as failed.
                    test.Status = TestStatusEnum.Failed;
                    loggin.AddMessage(cmd, slave, ex.Message);
                }
                finally
                {
                    // The test is disposed even when it threw. The null-conditional covers a
                    // command that was not found.
                    cmd?.Dispose();
                }
                // EndTest always gets a result. A failed placeholder result stands in when the
                // test produced none.
                loggin.EndTest(result ?? new TestResult { TestStatus = TestStatusEnum.Failed }, test.Name, slave);
            }
            loggin.End();
        }
    }
}
