/*
 * Writes one log file per slave under a "logs" folder in the application's base directory, plus a
 * shared error.txt. Start resets the session. The first write for a slave's file in a session adds
 * a header, and each StartTest, AddMessage or EndTest call opens the file, appends to it and
 * closes it. End appends a closing line to each file written in the session and clears the state.
 * A static lock serializes writes across all instances. Failures in the per-slave writes are
 * swallowed, while WriteCommonText lets exceptions reach the caller.
 */
using EVVOLOR.Base.Core;
using EVVOLOR.Base.Interfaces;
using EVVOLOR.Base.Tests;
using EVVOLOR.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EVVOLOR.Core
{
    public class Logging : ILogging
    {
        private string productName;
        /// <summary>
        /// The same resource as the window placeholder role. EndTest skips slaves with this role.
        /// </summary>
        private readonly string NOROLESELECTED = Resources.Ddl_ItemText_NoRoleSelected;
        /// <summary>
        /// Keyed by full file path, so slaves sharing a FileLogName share one entry and one header.
        /// </summary>
        private Dictionary<string, LoggingSlave> Logs { get; set; }
        /// <summary>
        /// BaseDirectory normally ends with a separator, giving for example "C:\app\" + "logs\" =
        /// "C:\app\logs\".
        /// </summary>
        private readonly string directory = AppDomain.CurrentDomain.BaseDirectory + @"logs\";
        /// <summary>
        /// Both indentation strings are empty, so writing them produces blank separator lines.
        /// </summary>
        private readonly string indentationSession = "";
        private readonly string indentationTest = "";

        public Logging()
        {
            Logs = new Dictionary<string, LoggingSlave>();
        }

        public void Start(string _productName)
        {
            productName = _productName;
            lock (editLock)
            {
                Logs = new Dictionary<string, LoggingSlave>();
            }
        }

        public void End()
        {
            lock (editLock)
            {
                // Only files counted with at least one write in this session get the closing line.
                var dir = Logs.Where(r => r.Value.CountTest > 0)
                    .Select(s => s.Key)
                    .ToList();
                foreach (var d in dir)
                {
                    try
                    {
                        if (File.Exists(d))
                        {
                            using (var sw = File.AppendText(d))
                            {
                                // The Encoding argument binds to WriteLine(string, object) as a
                                // format argument and is not written. The file's encoding comes
                                // from File.AppendText, which uses UTF-8.
                                sw.WriteLine("", Encoding.UTF8);
                                sw.WriteLine($"==== {DateTime.Now} - COMMANDS CLOSED ====", Encoding.UTF8);
                            }
                        }
                    }
                    catch { }
                }
                // The reset makes the next session write headers again.
                Logs = new Dictionary<string, LoggingSlave>();
            }
        }

        /// <summary>
        /// Static, so every Logging instance shares this one lock.
        /// </summary>
        private static readonly object editLock = new object();

        private StreamWriter InitFile(ConnectionInfo slave, string productName)
        {
            var path = directory + slave.FileLogName;
            StreamWriter sw;
            LoggingSlave ls;
            // The first write for this path in the session writes the session header.
            if (!Logs.TryGetValue(path, out ls))
            {
                // Throws if the slave has no role, and the callers catch it. It is read before the
                // file is opened or counted, so no writer is left open and the next write starts
                // the header again. StartTest does not filter out slaves without a role, while
                // EndTest does.
                var roleName = slave.ProductRole.Name;
                ls = new LoggingSlave
                {
                    LogSessionStart = DateTime.Now
                };
                Logs.Add(path, ls);

                if (!File.Exists(path))
                {
                    // The folder is created only when the file is missing. CreateDirectory does
                    // nothing if it already exists.
                    Directory.CreateDirectory(directory);
                    sw = File.CreateText(path);
                }
                else
                {
                    sw = File.AppendText(path);
                    // A blank line separates this session from the previous one in the same file.
                    sw.WriteLine(indentationSession, Encoding.UTF8);
                }
                sw.WriteLine($"==== {DateTime.Now} - COMMANDS RUNNING ====", Encoding.UTF8);
                sw.WriteLine("[Product]\t" + productName);
                sw.WriteLine("[Role]\t\t" + roleName);
                sw.WriteLine("[Host name]\t" + slave.Hostname);
                sw.WriteLine($"[IP]\t\t{slave.IPAddress}", Encoding.UTF8);
            }
            else
            {
                sw = File.AppendText(path);
            }
            // Counted once for every write, and End checks this count.
            ls.CountTest++;
            return sw;
        }

        public void EndTest(TestResult result, string testName, ConnectionInfo slave)
        {
            // Slaves with no role or with the placeholder role get no end entry.
            if (slave?.ProductRole == null || slave.ProductRole.Name == NOROLESELECTED)
            {
                return;
            }
            lock (editLock)
            {
                try
                {
                    using (StreamWriter newTask = InitFile(slave, productName))
                    {
                        newTask.WriteLine("", Encoding.UTF8);
                        newTask.Write($"[end]\t\t{testName}\t\t{DateTime.Now}\t\t{result?.TestStatus}");
                        foreach (var p in result.ParamsResult)
                        {
                            newTask.Write($"\t\t{p.Name} = [{p.TestStatus}]{p.Value}");
                        }
                    }
                }
                catch
                {
                    // Write failures are dropped, so a logging error never stops a test run.
                    return;
                }
            }
        }

        public void StartTest(BaseTest test, ConnectionInfo slave)
        {
            if (test is null || slave is null)
            {
                return;
            }
            lock (editLock)
            {
                try
                {
                    using (StreamWriter newTask = InitFile(slave, productName))
                    {
                        newTask.WriteLine(indentationTest, Encoding.UTF8);
                        // Start line layout: tag, test type, time, the literal "none", then each
                        // parameter as "name = value".
                        newTask.Write($"[start]\t\t{test.TestType}\t\t{DateTime.Now}\t\tnone  \t", Encoding.UTF8);
                        foreach (ProductCommandParameter p in test.Parameters)
                        {
                            newTask.Write("\t\t" + p.Name + " = " + p.Value);
                        }
                    }
                }
                catch
                {
                    return;
                }
            }
        }

        public string GetFileLog(ConnectionInfo slave)
        {
            // A null slave yields the log folder path alone.
            return directory + slave?.FileLogName;
        }

        public void AddMessage(BaseTest test, ConnectionInfo slave, string message)
        {
            if (test is null || slave is null)
            {
                return;
            }
            lock (editLock)
            {
                try
                {
                    using (StreamWriter newTask = InitFile(slave, productName))
                    {
                        newTask.WriteLine(indentationTest, Encoding.UTF8);
                        newTask.Write($"[message]\t{test.TestType}\t\t{DateTime.Now}\t\t{message}  \t");
                    }
                }
                catch
                {
                    return;
                }
            }
        }

        public void WriteCommonText(string message)
        {
            lock (editLock)
            {
                // Shared by all callers for messages not tied to a slave.
                var path = directory + "error.txt";
                StreamWriter sw = null;
                try
                {
                    if (!File.Exists(path))
                    {
                        Directory.CreateDirectory(directory);
                        sw = File.CreateText(path);
                    }
                    else
                    {
                        sw = File.AppendText(path);
                        sw.WriteLine(indentationSession, Encoding.UTF8);
                    }
                    sw.Write($"{DateTime.Now}\t\t", Encoding.UTF8);
                    sw.WriteLine(message);
                }
                finally
                {
                    if (sw != null)
                    {
                        // There is no catch here, so a failed write reaches the caller after the
                        // writer is closed.
                        sw.Close();
                        sw.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Per-file session state. LogSessionStart is set here but not read anywhere in this class.
        /// </summary>
        private class LoggingSlave
        {
            public DateTime? LogSessionStart { get; set; }
            public int CountTest { get; set; }
        }
    }
}
