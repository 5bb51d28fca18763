/*
 * Drives the master side of a test run from a WPF window: it finds slaves by UDP search, lets the
 * user give each slave a role, and runs each role's commands on the slaves one at a time over TCP.
 * A background loop in RunTesing waits on waitNextTestForRun, then on the UI thread picks the next
 * test, starts its send on another task with a timeout timer, and returns. ChangeTestStatus
 * records the result, or the timer records a timeout, and sets the event again, which drives the
 * next pass. The buttons, the context menu and that loop share isRunningTest, isLoopRetestIndex
 * and TestResults. Listening restarts on every search, and Dispose releases the commands manager
 * and timers when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EVVOLOR.Base.Core;
using EVVOLOR.Base.Interfaces;
using EVVOLOR.Base.Tests;
using EVVOLOR.Commands;
using EVVOLOR.Core;
using EVVOLOR.Networks;
using EVVOLOR.Networks.Commands;
using EVVOLOR.Properties;
using Timer = System.Windows.Forms.Timer;

namespace EVVOLOR
{
    /// <summary>
    /// Lógica de interacción para MasterWindow.xaml
    /// </summary>
    public partial class MasterWindow : IDisposable
    {

        /// <summary>
        /// Handles incoming commands; it is created before StartListen, which hands it to
        /// tcpProtocol.Start.
        /// </summary>
        private readonly CommandsManager _commands;
        /// <summary>
        /// Task running tcpProtocol.Start; StopListening waits for it and disposes it before
        /// StartListen makes a new one.
        /// </summary>
        private Task _tcpListenerTask;
        /// <summary>
        /// Replaced on each StartListen; cancelling it only keeps a listener task that has not yet
        /// started from running.
        /// </summary>
        private CancellationTokenSource _listenerCancellation;
        /// <summary>
        /// Timeout for the test in flight; RunTesing replaces it for each test sent, and
        /// ChangeTestStatus stops it when a result is recorded.
        /// </summary>
        private Timer TimeoutTest { get; set; }
        /// <summary>
        /// Five-second window after a search; WaitSearchResult stops and replaces it each time.
        /// </summary>
        private Timer TimeoutSearch { get; set; }
        /// <summary>
        /// True while a run started by Run, Resume, Retry or a row's Run is active. Clearing it
        /// makes RunTesing stop before its next test and makes ChangeTestStatus ignore results,
        /// which leaves the current test in progress.
        /// </summary>
        private bool isRunningTest;
        /// <summary>
        /// Position, counted over tests already finished, of the next test a Loop round reruns;
        /// RunTesing compares it with its own counter.
        /// </summary>
        private int isLoopRetestIndex;
        /// <summary>
        /// One TestInfo per slave and command pair, created lazily by InitSlaveDetails and matched
        /// by ConnectionInfoID and ProductCommandID.
        /// </summary>
        public List<TestInfo> TestResults { get; set; }
        private ILogging loggin;
        /// <summary>
        /// Wakes RunTesing to pick the next test. It is manual reset, so RunTesing resets it after
        /// waking, and static, so every instance of this window shares it.
        /// </summary>
        private static readonly ManualResetEvent waitNextTestForRun = new ManualResetEvent(false);

        /// <summary>
        /// Order matters here: controls exist only after InitializeComponent, TestResults must be
        /// non-null before DefaultBtnStatus and InitSlaveDetails iterate it, and the key pair must
        /// exist before the search below sends its public key.
        /// </summary>
        public MasterWindow(EVVOLORContext context, ILogging logging)
            : base(context, new TcpProtocolHelper(), new UdpProtocolHelper())
        {
            InitializeComponent();
            if (Context != null)
            {
                txtPort.Text = Context.Port.ToString();

                // A fresh key pair per window; its public key is carried by every search command
                // sent from here.
                Context.AsymmetricKeys = CryptoHelper.GenerateAsymmetricKeys();
            }

            TestResults = new List<TestInfo>();

            _commands = new CommandsManager(this);
            // The listener is started before any search goes out.
            StartListen();
            InitProductName();
            DataContext = Context;

            loggin = logging;

            InitSlaveDetails();
            DefaultBtnStatus();

            isRunningTest = false;

            TimeoutTest = new Timer();
            TimeoutSearch = new Timer();

            // The test loop lives for the whole life of the window on a pool thread, blocked until
            // a run signals waitNextTestForRun.
            Task.Factory.StartNew(RunTesing);

            // Initial search sent to the loopback address on Context.Port, with ::1 as its IPv6
            // counterpart.
            udpProtocol.Send(new NetworkCommandSearch(
                                  Context.AsymmetricKeys.PublicKey,
                                  "127.0.0.1",
                                  IPAddress.Parse("::1"))
                              , Context.Port, new IPEndPoint(IPAddress.Parse("127.0.0.1"), Context.Port));
        }

        /// <summary>
        /// Returns the window to idle: run controls enabled, only Run shown, Stop disabled, and
        /// every test still in progress set back to None, so nothing is left for RunTesing to pick
        /// up.
        /// </summary>
        private void DefaultBtnStatus()
        {
            DisableEnabledWindows(true);
            btnRun.Visibility = Visibility.Visible;
            btnPause.Visibility = Visibility.Hidden;
            btnResume.Visibility = Visibility.Hidden;
            btnStop.IsEnabled = false;

            TestResults.ForEach(r =>
            {
                r.IsRunning = false;
                if (r.Status == TestStatusEnum.InProgress)
                {
                    r.Status = TestStatusEnum.None;
                }
            });
        }

        /// <summary>
        /// Starts a full run: every test already in TestResults is put in progress, slave check
        /// marks are cleared, the log is opened and RunTesing is woken. Loop is left as the user
        /// set it.
        /// </summary>
        private void BtnRun_Click(object sender, RoutedEventArgs e)
        {
            DisableEnabledWindows(false);
            btnRun.Visibility = Visibility.Hidden;
            btnPause.Visibility = Visibility.Visible;
            btnResume.Visibility = Visibility.Hidden;
            btnStop.IsEnabled = true;

            TestResults.ForEach(r =>
            {
                r.IsRunning = true;
                r.Status = TestStatusEnum.InProgress;
                r.ProgressPercent = 0;
            });

            foreach (var item in Context.Slaves)
            {
                item.CheckStatus = null;
            }

            isRunningTest = true;
            loggin.Start(Context.ProductName + " " + Context.ProductVersion);
            waitNextTestForRun.Set();
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            // DefaultBtnStatus turns unfinished tests back to None, so a later run starts from a
            // clean state.
            DefaultBtnStatus();

            isRunningTest = false;
            // Keeps the timeout of the test in flight from firing after the stop.
            TimeoutTest.Stop();
            // Retry and a row's Run disable Loop; a stopped run enables it again as the end of a
            // run does.
            chbLoop.IsEnabled = true;
            loggin.End();

            // A later Loop run starts again from the first test.
            isLoopRetestIndex = 0;
        }

        /// <summary>
        /// Pause only clears isRunningTest. A test already sent stays in progress; if its result
        /// arrives while paused, ChangeTestStatus ignores it, and Resume sends that test again
        /// because RunTesing picks the first test still in progress. A send still inside its 350 ms
        /// delay is skipped.
        /// </summary>
        private void BtnPause_Click(object sender, RoutedEventArgs e)
        {
            btnRun.Visibility = Visibility.Hidden;
            btnResume.Visibility = Visibility.Visible;
            btnPause.Visibility = Visibility.Hidden;
            btnStop.IsEnabled = true;
            isRunningTest = false;
            // The slave list is usable while paused; the other run controls stay disabled.
            lvSlaves.IsEnabled = true;

            TimeoutTest.Stop();
        }

        /// <summary>
        /// Test states are not touched, so RunTesing continues with the first test still in
        /// progress.
        /// </summary>
        private void BtnResume_Click(object sender, RoutedEventArgs e)
        {
            DisableEnabledWindows(false);
            btnRun.Visibility = Visibility.Hidden;
            btnPause.Visibility = Visibility.Visible;
            btnResume.Visibility = Visibility.Hidden;
            btnStop.IsEnabled = true;
            isRunningTest = true;
            waitNextTestForRun.Set();
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            // Text that is not a number, or a negative one, does nothing.
            if (Int32.TryParse(txtPort.Text, out var port) && port >= 0)
            {
                if (port > ushort.MaxValue)
                {
                    new ErrorMessageWindow(this, "", String.Format(Properties.Resources.Error_MaxPort, ushort.MaxValue.ToString()), 350, false).ShowDialog();
                    return;
                }

                // On a port change, remote slaves are first told to close on the old port; then
                // slaves whose IPv4 address is one of this machine's are marked connected, the
                // rest disconnected, and every slave takes the new port.
                if (Context.Port != port)
                {
                    CloseConnectionOnSlaveSide();
                    var ips = NetworkHelper.GetLocalIp(AddressFamily.InterNetwork).Select(s => s.ToString());
                    foreach (var item in Context.Slaves)
                    {
                        if (ips.Contains(item.IPAddress.ToString()))
                            item.IsConnected = true;
                        else
                            item.IsConnected = false;

                        item.Port = port;
                    }
                }

                // The listener is restarted even when the port is unchanged.
                StopListening();
                Context.Port = port;
                StartListen();

                // Every slave holding a session key loses it and is marked disconnected.
                if (Context.Slaves.Count > 0)
                {
                    foreach (var item in Context.Slaves)
                    {
                        if (item.SessionKey != null)
                        {
                            item.IsConnected = false;
                            item.SessionKey = null;
                        }
                    }
                }

                // Snapshots the slave list and starts the five-second window before the searches
                // below are sent.
                WaitSearchResult();

                // One search per local IPv4 address, each carrying that address's IPv6
                // counterpart, sent to that address on the new port.
                foreach (var ip in NetworkHelper.GetLocalIp(AddressFamily.InterNetwork))
                {
                    udpProtocol.Send(new NetworkCommandSearch(
                                          Context.AsymmetricKeys.PublicKey,
                                          NetworkHelper.GetIPv6ByIPv4(ip))
                                      , Context.Port, new IPEndPoint(ip, Context.Port));
                }
            }
        }

        /// <summary>
        /// Reruns one test row: only that test is put in progress and Loop is disabled, so
        /// RunTesing runs just this test and then ends the run, which enables Loop again.
        /// </summary>
        private void BtnRetry_Click(TestInfo test)
        {
            DisableEnabledWindows(false);
            btnRun.Visibility = Visibility.Hidden;
            btnPause.Visibility = Visibility.Visible;
            btnResume.Visibility = Visibility.Hidden;
            btnStop.IsEnabled = true;
            test.IsRunning = true;
            test.Status = TestStatusEnum.InProgress;
            test.ProgressPercent = 0;
            chbLoop.IsEnabled = false;
            isRunningTest = true;
            loggin.Start(Context.ProductName + " " + Context.ProductVersion);
            waitNextTestForRun.Set();
        }

        /// <summary>
        /// Toggles the controls that must not change during a run; btnNew.IsEnabled also serves as
        /// the run indicator that ContextMenu_ContextMenuOpening checks.
        /// </summary>
        private void DisableEnabledWindows(bool isEnabled)
        {
            btnSwitch.IsEnabled = isEnabled;
            menuSwitchProduct.IsEnabled = isEnabled;
            txtPort.IsEnabled = isEnabled;
            btnSearch.IsEnabled = isEnabled;
            btnNew.IsEnabled = isEnabled;
            lvSlaves.IsEnabled = isEnabled;
        }

        /// <summary>
        /// Run from Slave
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RunContextMenu_OnClick(object sender, RoutedEventArgs e)
        {
            // The context menu does not open without a selected row, so SelectedItem is set here.
            var slave = (ConnectionInfo)lvSlaves.SelectedItem;
            DisableEnabledWindows(false);
            btnRun.Visibility = Visibility.Hidden;
            btnPause.Visibility = Visibility.Visible;
            btnResume.Visibility = Visibility.Hidden;
            btnStop.IsEnabled = true;
            // Loop is disabled so only the tests put in progress below are run; a command of this
            // slave with no TestInfo yet is skipped.
            chbLoop.IsEnabled = false;

            foreach (ProductCommand command in slave.ProductRole.Commands)
            {
                var test = TestResults.Where(r => r.ConnectionInfoID == slave.ConnectionInfoID
                                                  && r.ProductCommandID == command.ProductCommandID)
                                      .FirstOrDefault();
                if (test != null)
                {
                    test.IsRunning = true;
                    test.Status = TestStatusEnum.InProgress;
                    test.ProgressPercent = 0;
                }
            }

            isRunningTest = true;
            loggin.Start(Context.ProductName + " " + Context.ProductVersion);
            waitNextTestForRun.Set();
        }

        private void DuplicateContextMenu_OnClick(object sender, RoutedEventArgs e)
        {
            if (lvSlaves.SelectedIndex > -1)
            {
                ConnectionInfo currentSlave = (ConnectionInfo)lvSlaves.SelectedItem;
                // The copy shares the source's address, port, keys and session, but takes the
                // first product role and a cleared check status.
                Context.Slaves.Add(
                    new ConnectionInfo
                    {
                        Hostname = currentSlave.Hostname
                        ,
                        IPAddress = currentSlave.IPAddress
                        ,
                        IsConnected = currentSlave.IsConnected
                        ,
                        Port = currentSlave.Port
                        ,
                        ProductRole = Context.ProductRoles.FirstOrDefault()
                        ,
                        CheckStatus = null
                        ,
                        FromIPAddress = currentSlave.FromIPAddress
                        ,
                        SessionKey = currentSlave.SessionKey
                        ,
                        IPAddressV6 = currentSlave.IPAddressV6
                        ,
                        PublicKey = currentSlave.PublicKey,
                    });
            }
        }

        /// <summary>
        /// When the last row with that IP address is removed, the slave is told on a background
        /// task that this master is closing; while other rows share the address nothing is sent.
        /// </summary>
        private void DeleteContextMenu_OnClick(object sender, RoutedEventArgs e)
        {
            var slaveInfo = (ConnectionInfo)lvSlaves.SelectedItem;
            Context.Slaves.Remove(slaveInfo);

            if (Context.Slaves.All(ss => ss.IPAddress.ToString() != slaveInfo.IPAddress.ToString()))
            {
                //Tell slaves that we want close the connection
                var closeMasterCommand = new NetworkCommandCloseMaster(slaveInfo.IPAddress.ToString());
                new TaskFactory(TaskScheduler.Default).StartNew(() =>
                {
                    tcpProtocol.Send(closeMasterCommand, slaveInfo.Port, true, null, slaveInfo.SessionKey);
                });
            }
        }

        /// <summary>
        /// Espera la respuesta de los equipos que están pendientes
        /// </summary>
        private void WaitSearchResult()
        {
            DisableEnabledWindows(false);
            TimeoutSearch.Stop();
            // The IPAndPort values of all slaves are joined into one string; two slaves give their
            // two values end to end. If the same string is found when the timer fires, no slave
            // was added and an error is shown.
            var beforeSlave = string.Join("", Context.Slaves.Select(r => r.IPAndPort));

            // The old timer was stopped above; the new one carries this search's snapshot.
            TimeoutSearch = new Timer();
            TimeoutSearch.Tick += (s, e) =>
            {
                TimeoutSearch.Stop();

                DisableEnabledWindows(true);

                if (string.Join("", Context.Slaves.Select(r => r.IPAndPort)) == beforeSlave)
                    new ErrorMessageWindow(this, Properties.Resources.Error_SlaveNotFound, null, null, true).ShowDialog();
            };

            // Timer intervals are in milliseconds, so this is five seconds.
            TimeoutSearch.Interval = 5000;
            TimeoutSearch.Start();
        }

        private void ContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The menu is suppressed while a run has the controls disabled, when no row is
            // selected, or when the click lands on the list's empty scroll area.
            if (!btnNew.IsEnabled)
            {
                e.Handled = true;
            }

            if (lvSlaves.SelectedIndex == -1
                || e.OriginalSource is ScrollViewer)
            {
                e.Handled = true;
            }

            // Run from the menu is offered only for a slave with a real role.
            if (lvSlaves.SelectedItem != null
                && ((ConnectionInfo)lvSlaves.SelectedItem).ProductRole?.Name != NOROLESELECTED)
            {
                cntRunMenu.IsEnabled = true;
                cntRunMenu.ToolTip = Properties.Resources.Btn_Run_ToolTip;
            }
            else
            {
                cntRunMenu.IsEnabled = false;
                cntRunMenu.ToolTip = Properties.Resources.Btn_Run_ToolTip_Disabled;
            }
        }

        /// <summary>
        /// Every selection change, including those RunTesing makes, rebuilds the detail panel.
        /// </summary>
        private void LvSlaves_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            InitSlaveDetails();
        }

        /// <summary>
        /// Carga la información del dispositivo seleccionado
        /// </summary>
        public void InitSlaveDetails()
        {
            TestInfo test;

            // Rebuilds the detail panel for the selected slave: one TestControl per command of its
            // role, in command order, each with BtnRetry_Click as its retry action.
            if (lvSlaves.SelectedIndex > -1
                && ((ConnectionInfo)lvSlaves.SelectedItem).ProductRole != null
                && ((ConnectionInfo)lvSlaves.SelectedItem).ProductRole?.Name != NOROLESELECTED)
            {
                ConnectionInfo slaveInfo = (ConnectionInfo)lvSlaves.SelectedItem;

                //Parece que estaba cargando dos veces los tests
                listWorkMachineTests.Children.Clear();

                txtWorkMachineName.Text = Properties.Resources.WorkMachineName + slaveInfo.ProductRole.Name;

                if (string.IsNullOrEmpty(slaveInfo.ProductRole.Description))
                {
                    ttpWorkMachineHelp.Visibility = Visibility.Hidden;
                }
                else
                {
                    ttpWorkMachineHelp.Visibility = Visibility.Visible;
                    ttpWorkMachineHelp.Help = slaveInfo.ProductRole.Description;
                }

                btnLog.IsEnabled = true;

                foreach (ProductCommand testSetting in slaveInfo.ProductRole.Commands)
                {
                    test = TestResults.Where(r => r.ProductCommandID == testSetting.ProductCommandID
                                                  && r.ConnectionInfoID == slaveInfo.ConnectionInfoID)
                                      .FirstOrDefault();
                    // A missing TestInfo is created and added to TestResults, in progress when a
                    // run is active, so a slave first shown during a run still has its tests
                    // picked up.
                    if (test == null)
                    {
                        test = new TestInfo(slaveInfo.ConnectionInfoID, testSetting.ProductCommandID)
                        {
                            Name = testSetting.Execute
                            ,
                            Description = testSetting.Description
                            ,
                            Status = isRunningTest
                                                       ? TestStatusEnum.InProgress
                                                       : TestStatusEnum.None
                            ,
                            IsRunning = isRunningTest
                            ,
                            OnFailShowLink = testSetting.FailShowLink?.Href
                        };
                        TestResults.Add(test);
                    }
                    // Rows are added in command order, which RunTesing relies on when it brings
                    // the row at a command's index into view.
                    listWorkMachineTests.Children.Add(new TestControl(test, BtnRetry_Click));
                }
            }
            else
            {
                // With no selection, or a slave without a role, the panel holds only an empty
                // label and the log button is disabled.
                listWorkMachineTests.Children.Clear();
                txtWorkMachineName.Text = Properties.Resources.NoSlaves;
                ttpWorkMachineHelp.Visibility = Visibility.Hidden;

                btnLog.IsEnabled = false;
                TextBlock infoLabel = new TextBlock
                {
                    Text = "",
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    FontWeight = FontWeights.Normal,
                    Margin = new Thickness(20, 20, 0, 0)
                };
                listWorkMachineTests.Children.Add(infoLabel);
            }

            // Run is enabled when any slave has a real role, whichever slave is selected.
            if (Context.Slaves != null
                && Context.Slaves.Any(rr => rr.ProductRole?.Name != NOROLESELECTED && !String.IsNullOrEmpty(rr.ProductRole?.Name)))
            {
                btnRun.IsEnabled = true;
                btnRun.ToolTip = Properties.Resources.Btn_Run_ToolTip;
            }
            else
            {
                btnRun.IsEnabled = false;
                btnRun.ToolTip = Properties.Resources.Btn_Run_ToolTip_Disabled;
            }
        }

        /// <summary>
        /// Dropdownlist del puesto de trabajo
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            System.Windows.Controls.ComboBox comboBox = (System.Windows.Controls.ComboBox)sender;
            // The combo box sits in a slave's row with that ConnectionInfo as DataContext, so the
            // row is selected first; CheckSlaveStatus then recomputes its check mark or, when the
            // role was cleared, drops its test results.
            lvSlaves.SelectedItem = comboBox.DataContext;
            //Se actualiza el conectador cuando se actualize el role

            if (lvSlaves.SelectedItem != null)
            {
                CheckSlaveStatus(((ConnectionInfo)lvSlaves.SelectedItem).ConnectionInfoID);
            }
        }

        /// <summary>
        /// Detiene los ciclos de socket listener
        /// </summary>
        protected override void StopListening()
        {
            base.StopListening();

            // A Task can only be disposed after it completes, so a listener task still queued is
            // cancelled, which keeps it from listening after Stop, and one that started is awaited
            // first. WaitAny returns for a cancelled task too.
            _listenerCancellation?.Cancel();
            if (_tcpListenerTask?.IsCompleted == false)
            {
                Task.WaitAny(_tcpListenerTask);
            }

            _tcpListenerTask?.Dispose();
        }

        /// <summary>
        /// Inicia los ciclos de socket listener
        /// </summary>
        private void StartListen()
        {
            base.StartListening();

            // Clears any port error that PortAddressAlreadyInUse showed for an earlier attempt.
            txblErrorMessage.Visibility = Visibility.Hidden;
            txtPort.Style = this.FindResource("DefaultTextBoxStyle") as Style;
            txtPort.Tag = "DefaultTextBoxStyle";

            // A new token per listener; tcpProtocol.Start does not receive it, so it only keeps a
            // task that has not started from running.
            _listenerCancellation = new CancellationTokenSource();
            _tcpListenerTask = Task.Factory.StartNew(() =>
            {
                tcpProtocol.Start(Context, _commands);
            }, _listenerCancellation.Token);
        }

        protected override void PortAddressAlreadyInUse()
        {
            // Queued through the dispatcher, so it can be called from a thread other than the UI
            // thread.
            txblErrorMessage.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                txblErrorMessage.Visibility = Visibility.Visible;
                txblErrorMessage.Text = Properties.Resources.Error_OnlyOnePortPermitted;
                txtPort.Style = this.FindResource("ErrorTextBoxStyle") as Style;
                txtPort.Tag = "ErrorTextBoxStyle";
            }));
        }

        protected override void WindowClosing(System.Object sender, System.EventArgs e)
        {
            // The run flag is cleared first so the test loop starts no new test, then remote
            // slaves are told the master is leaving before the timers and commands manager are
            // released.
            isRunningTest = false;
            CloseConnectionOnSlaveSide();
            Dispose();
            base.WindowClosing(sender, e);
        }

        /// <summary>
        /// Cierra la conexion de los esclavos
        /// </summary>
        private void CloseConnectionOnSlaveSide()
        {
            if (Context.Slaves.Count > 0)
            {
                // Only connected slaves whose IPv4 address is not one of this machine's are told
                // to close; each is then marked disconnected.
                var myIPs = NetworkHelper.GetLocalIp(AddressFamily.InterNetwork).Select(s => s.ToString());

                foreach (var slave in Context.Slaves.Where(w => w.IsConnected)
                                                    .Where(s => !myIPs.Contains(s.IPAddress.ToString())))
                {
                    NetworkCommand closeMasterCommand = new NetworkCommandCloseMaster(slave.IPAddress.ToString());
                    tcpProtocol.Send(closeMasterCommand, slave.Port, true, null, slave.SessionKey);
                    slave.IsConnected = false;
                }
            }
        }

        /// <summary>
        /// Ciclo para correr test
        /// </summary>
        private void RunTesing()
        {
            //Espera la senial para correr el siguiente test
            while (true)
            {
                //First wait time
                waitNextTestForRun.WaitOne();
                // Reset right after waking and before the pass, so a Set made during or after the
                // pass is kept for the next wait.
                waitNextTestForRun.Reset();

                // Each pass runs synchronously on the UI thread, because it reads controls and
                // changes TestResults; it starts at most one test.
                Application.Current.Dispatcher?.Invoke(new Action(() =>
                {
                    // Slaves are visited in list order, skipping those without a role. A test is
                    // picked when it is in progress or, in Loop mode, when it is the finished test
                    // whose position equals isLoopRetestIndex. Example: after a Loop round resets
                    // the index to 0, the next pass reruns test 0 and raises the index to 1; on
                    // the pass after that, test 0 is finished, so testRetestIndex becomes 1 and
                    // test 1 is rerun.
                    int testRetestIndex = 0;
                    TestInfo test;

                    foreach (ConnectionInfo slave in Context.Slaves.Where(s => s.ProductRole != null &&
                                                                               s.ProductRole?.Name != NOROLESELECTED))
                    {
                        if (!isRunningTest)
                            break;

                        // Loop is disabled for Retry and a row's Run, so the selection then stays
                        // where the user left it.
                        if (chbLoop.IsEnabled)
                        {
                            lvSlaves.SelectedItem = slave;
                            lvSlaves.ScrollIntoView(lvSlaves.SelectedItem);
                        }

                        foreach (ProductCommand command in slave.ProductRole.Commands)
                        {
                            if (!isRunningTest)
                                break;

                            test = TestResults.Where(r => r.ConnectionInfoID == slave.ConnectionInfoID
                                                          && r.ProductCommandID == command.ProductCommandID)
                                              .FirstOrDefault();

                            if (test != null)
                            {
                                if (test.Status == TestStatusEnum.InProgress
                                    || (chbLoop.IsEnabled && chbLoop.IsChecked == true && testRetestIndex == isLoopRetestIndex))
                                {
                                    // The command's test object does the master's part first; it
                                    // is stored on the TestInfo so ChangeTestStatus can dispose
                                    // it.
                                    var commandTest = BaseTestHelper.FindTest(command);
                                    commandTest.DoMaster(Context,
                                                         new TestArgument
                                                         {
                                                             SlaveIP = slave.IPAddress,
                                                             SlaveIPv6 = slave.IPAddressV6,
                                                             MasterIP = slave.FromIPAddress,
                                                             MasterIPv6 = NetworkHelper.GetIPv6ByIPv4(slave.FromIPAddress),
                                                             CustomParam = Properties.Resources.Ddl_ItemText_NoRoleSelected
                                                         });

                                    test.Status = TestStatusEnum.InProgress;
                                    test.ProgressPercent = commandTest.StartProgressPercent;
                                    test.BaseTest = commandTest;
                                    //El loop no empiece antes del tiempo que se quiere, aunque indique que ha terminado
                                    isLoopRetestIndex++;

                                    // The send runs off the UI thread after 350 ms, and only if
                                    // the run was not paused or stopped meanwhile. A failed send
                                    // is recorded as a failure; with no error message it shows the
                                    // timeout text and marks the slave down.
                                    Task.Factory.StartNew(() =>
                                    {
                                        Thread.Sleep(350);
                                        if (isRunningTest)
                                        {
                                            loggin.StartTest(commandTest, slave);

                                            var resultIsOk = tcpProtocol.Send(new NetworkCommandTestRun(slave.IPAddress.ToString(), commandTest, slave.ConnectionInfoID, command.ProductCommandID),
                                                                              slave.Port,
                                                                              false,
                                                                              null, slave.SessionKey);
                                            if (!resultIsOk.IsSuccess)
                                            {
                                                TimeoutTest.Stop();
                                                ChangeTestStatus(slave.ConnectionInfoID, command.ProductCommandID, new TestResult
                                                {
                                                    TestStatus = TestStatusEnum.Failed,
                                                    ParamsResult = new List<TestParamsResult>
                                                    {
                                                        new TestParamsResult("Error")
                                                        {
                                                            TestStatus = TestStatusEnum.Failed,
                                                            Value = resultIsOk.MessageError ?? Properties.Resources.Error_Timeout
                                                        }
                                                    }
                                                }, String.IsNullOrEmpty(resultIsOk.MessageError));
                                            }
                                        }
                                    });

                                    // The previous timer is stopped and replaced. The new one
                                    // marks the slave disconnected and reports a timeout, which
                                    // ChangeTestStatus records as Failed.
                                    TimeoutTest.Stop();
                                    TimeoutTest = new Timer();
                                    TimeoutTest.Tick += (s, e) =>
                                    {
                                        slave.IsConnected = false;
                                        ChangeTestStatus(slave.ConnectionInfoID, command.ProductCommandID, new TestResult
                                        {
                                            TestStatus = TestStatusEnum.Timeout,
                                            ParamsResult = new List<TestParamsResult>
                                            {
                                                new TestParamsResult("Error")
                                                {
                                                    TestStatus = TestStatusEnum.Failed,
                                                    Value = Properties.Resources.Error_Timeout
                                                }
                                            }
                                        });
                                    };

                                    // The interval is the test's own timeout, in milliseconds.
                                    TimeoutTest.Interval = commandTest.Timeout;
                                    TimeoutTest.Start();
                                    // Assumes the detail panel lists this slave's commands in the
                                    // same order as its role.
                                    int index = slave.ProductRole.Commands.IndexOf(command);
                                    (listWorkMachineTests.Children[index] as FrameworkElement).BringIntoView();
                                    // Only one test starts per pass; the next pass begins when a
                                    // result or a timeout sets waitNextTestForRun.
                                    return;
                                }

                                //Omitimos los anteriores
                                testRetestIndex++;
                            }
                        }
                    }

                    // Reached only when no test was picked. In Loop mode the index restarts at 0,
                    // the log is closed and reopened, and the loop wakes itself for another round;
                    // otherwise the run ends and the window returns to idle.
                    if (isRunningTest)
                    {
                        if (chbLoop.IsChecked == true && chbLoop.IsEnabled)
                        {
                            isLoopRetestIndex = 0;
                            waitNextTestForRun.Set();
                            loggin.End();
                            loggin.Start(Context.ProductName + " " + Context.ProductVersion);
                        }
                        else
                        {
                            isRunningTest = false;

                            DefaultBtnStatus();
                            chbLoop.IsEnabled = true;
                            loggin.End();
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Sets the slave's check mark from its tests in command order: false at the first failed
        /// test, left null at the first test that is not successful or has no TestInfo, true when
        /// all succeed, and also true for a role with no commands. A slave without a role has its
        /// test results removed instead. The id must belong to a slave in Context.Slaves.
        /// </summary>
        private ConnectionInfo CheckSlaveStatus(Guid connectionInfoID)
        {
            ConnectionInfo slave = Context.Slaves.Where(r => r.ConnectionInfoID == connectionInfoID)
                                                 .FirstOrDefault();
            slave.CheckStatus = null;

            if (slave.ProductRole != null && slave.ProductRole?.Name != NOROLESELECTED)
            {
                bool? tempResult = true;
                foreach (ProductCommand command in slave.ProductRole.Commands)
                {
                    var test = TestResults.Where(r => r.ConnectionInfoID == slave.ConnectionInfoID
                                                      && r.ProductCommandID == command.ProductCommandID)
                                          .FirstOrDefault();

                    if (test?.Status == TestStatusEnum.Failed)
                    {
                        slave.CheckStatus = false;
                        return slave;
                    }

                    if (test?.Status != TestStatusEnum.Successfull)
                    {
                        return slave;
                    }
                }

                slave.CheckStatus = tempResult;
            }
            else
            {
                TestResults.RemoveAll(r => r.ConnectionInfoID == slave.ConnectionInfoID);
            }

            return slave;
        }

        /// <summary>
        /// Records a result for one slave and command on the UI thread. The timer is stopped and
        /// the test objects disposed even when no run is active, but statuses change only while
        /// running and only for tests still in progress, so a late result for a finished test is
        /// ignored. Any result other than success, a timeout included, becomes Failed.
        /// </summary>
        internal void ChangeTestStatus(Guid connectionInfoID,
                                       Guid productCommandID,
                                       TestResult result,
                                       bool slaveIsDown = false)
        {
            Application.Current.Dispatcher?.Invoke(new Action(() =>
            {
                TimeoutTest.Stop();
                var results = TestResults.Where(r => r.ConnectionInfoID == connectionInfoID
                                                     && r.ProductCommandID == productCommandID)
                                         .ToList();
                results.ForEach(t => t.BaseTest?.Dispose());

                if (isRunningTest)
                {
                    foreach (var test in results)
                    {
                        if (test.Status == TestStatusEnum.InProgress)
                        {
                            test.Status = result?.TestStatus == TestStatusEnum.Successfull
                                                   ? TestStatusEnum.Successfull
                                                   : TestStatusEnum.Failed;

                            ConnectionInfo slave = CheckSlaveStatus(test.ConnectionInfoID);

                            // A timeout or a down slave marks it disconnected; a pass or fail
                            // marks it connected again.
                            if (result?.TestStatus == TestStatusEnum.Timeout | slaveIsDown)
                            {
                                slave.IsConnected = false;
                            }
                            else if (result?.TestStatus == TestStatusEnum.Failed ||
                                     result?.TestStatus == TestStatusEnum.Successfull)
                            {
                                //Por si acaso
                                slave.IsConnected = true;
                            }

                            loggin.EndTest(result, test.Name, slave);
                            // Wakes RunTesing for the next test.
                            waitNextTestForRun.Set();
                        }
                    }
                }
            }));
        }

        public void AddLog(BaseTest test, Guid connectionInfoID, string message)
        {
            // Log messages for a connection id with no matching slave are dropped.
            var slave = Context.Slaves.FirstOrDefault(r => r.ConnectionInfoID == connectionInfoID);
            if (slave != null)
            {
                loggin.AddMessage(test, slave, message);
            }
        }

        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            AddNewWindow newWindow = new AddNewWindow(this, Context);
            newWindow.ShowDialog();
        }

        /// <summary>
        /// Abre el folder done se aloja el log
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnLog_Click(object sender, RoutedEventArgs e)
        {
            //Check if combobox isnt selected yet
            if (lvSlaves.SelectedIndex > -1
                && ((ConnectionInfo)lvSlaves.SelectedItem).ProductRole != null)
            {
                // The selected slave's log file is opened with its associated program, or an error
                // is shown when the file does not exist.
                string file = loggin.GetFileLog((ConnectionInfo)lvSlaves.SelectedItem);

                if (File.Exists(file))
                    Process.Start(file);
                else
                    new ErrorMessageWindow(this, Properties.Resources.Error_FileNotFound, null, null, false).ShowDialog();
            }
        }

        /// <summary>
        /// Muestra en el título de la aplicación el nombre de la app y la version cargada
        /// </summary>
        public void InitProductName()
        {
            // Example: a name and version that make this text 40 characters long are cut to the
            // first 30 characters plus " ...", 34 in all; 30 characters or fewer are shown whole.
            string productNameText = "- " + Context.ProductName + " " + Context.ProductVersion;

            if (productNameText.Length > 30)
            {
                productNameText = productNameText.Substring(0, 30) + " ...";
            }

            txtProductName.Text = productNameText;
        }

        #region IDisposable
        /// <summary>
        /// Dispose not managed resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // The commands manager and the timers are released here, so no Tick reaches a closed
            // window.
            if (disposing && _commands != null)
            {
                _commands.Dispose();
            }
            if (disposing)
            {
                TimeoutTest?.Dispose();
                TimeoutSearch?.Dispose();
            }
        }
        #endregion
    }
}
