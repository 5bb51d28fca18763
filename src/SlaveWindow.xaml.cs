/*
 * A window that listens for connections over UDP and TCP on the context's port, each listener on
 * its own background task, and shows whether any masters are connected. Changing the port stops
 * both listeners, stores the new port in the context, and starts them again. Stopping cancels any
 * listener task that has not yet run and waits for any that has. On closing, it sends a close
 * command to every known master before releasing the command manager.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EVVOLOR.Base.Core;
using EVVOLOR.Commands;
using EVVOLOR.Core;
using EVVOLOR.Networks;
using EVVOLOR.Networks.Commands;
using EVVOLOR.Properties;

namespace EVVOLOR
{
    /// <summary>
    /// Interaction logic for SlaveWindow.xaml
    /// </summary>
    public partial class SlaveWindow : BaseWindow, IDisposable
    {
        #region 字段
        /// <summary>
        /// Passed to both listeners and released in Dispose, so it must outlive them.
        /// </summary>
        private readonly CommandsManager _commands;//命令管理集合
        private Task _udpListenerTask;
        private Task _tcpListenerTask;
        private CancellationTokenSource _listenerCancellation;
        #endregion

        #region 构造
        public SlaveWindow(EVVOLORContext context)
            : base(context, new TcpProtocolHelper(), new UdpProtocolHelper())
        {
            InitializeComponent();
            //初始化命令集合
            _commands = new CommandsManager(this);
            // The port box is filled only when a context was supplied.
            if (Context != null)
                txtPort.Text = Context.Port.ToString();
            //开启监听
            StartListen();
        }
        private void BtnApplyPort_Click(object sender, RoutedEventArgs e)
        {
            int port;
            if (int.TryParse(txtPort.Text, out port) && port >= 0)
            {
                // Ports above 65535 are rejected with a dialog and the current listeners keep
                // running. Text that does not parse as an integer, or a negative one, is ignored
                // without any message.
                if (port > ushort.MaxValue)
                {
                    new ErrorMessageWindow(this, "", string.Format(Properties.Resources.Error_MaxPort, ushort.MaxValue.ToString()), 350, false).ShowDialog();
                    return;
                }
                StopListening();
                // Zero passes the checks above. The port is stored before restarting because
                // StartListen reads it from the context.
                Context.Port = port;
                StartListen();
            }
        }        
        #endregion
        
        #region 监听
        /// <summary>
        /// 处理监听
        /// </summary>
        private void StartListen()
        {
            //隐藏端口错误提示
            txblErrorMessage.Visibility = Visibility.Collapsed;
            //修改端口为默认样式
            txtPort.Style = FindResource("DefaultTextBoxStyle") as Style;
            // The tag records which style is applied, mirroring the style change made in
            // PortAddressAlreadyInUse.
            txtPort.Tag = "DefaultTextBoxStyle";

            base.StartListening();

            // A new source is created on each start, because StopListening cancels the previous
            // one.
            _listenerCancellation = new CancellationTokenSource();
            _udpListenerTask = Task.Factory.StartNew(() =>
            {
                // The lambda reads Context.Port when the task runs, not when it is queued.
                udpProtocol.Start(_commands, Context.Port);
            }, _listenerCancellation.Token);

            _tcpListenerTask = Task.Factory.StartNew(() => { tcpProtocol.Start(Context, _commands); }, _listenerCancellation.Token);
        }

        protected override void StopListening()
        {
            // Runs before the waits below, which block the calling thread until each Start call
            // has returned.
            base.StopListening();
            // A task still queued is cancelled, so it never starts a listener after Stop. One that
            // started is waited on until it ends, and then disposed. WaitAny returns for a
            // cancelled task too. A task that was never created is null and skipped by the
            // null-conditional calls.
            _listenerCancellation?.Cancel();
            if (_udpListenerTask?.IsCompleted == false)
                Task.WaitAny(_udpListenerTask);
            _udpListenerTask?.Dispose();

            if (_tcpListenerTask?.IsCompleted == false)
                Task.WaitAny(_tcpListenerTask);

            _tcpListenerTask?.Dispose();
        }

        protected override void PortAddressAlreadyInUse()
        {
            // The UI changes are queued on the text block's dispatcher, so they run on its thread
            // whichever thread calls this.
            txblErrorMessage.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
             {
                 txblErrorMessage.Visibility = Visibility.Visible;
                 txblErrorMessage.Text = Properties.Resources.Error_OnlyOnePortPermitted;
                 //修改端口为错误样式
                 txtPort.Style = FindResource("ErrorTextBoxStyle") as Style;
                 txtPort.Tag = "ErrorTextBoxStyle";
             });
        }

        protected override void WindowClosing(object sender, EventArgs e)
        {
            // One command is sent per master for each local IPv4 address. For example, 2 masters
            // and 3 addresses give 6 sends, each using that master's session key.
            foreach (var context in Context.Masters)
            {
                var command = new NetworkCommandCloseSlave(context.IPAddress.ToString());
                foreach (var localIp in NetworkHelper.GetLocalIp(AddressFamily.InterNetwork))
                {
                    command.SourceIP = localIp.ToString();
                    tcpProtocol.Send(command, Context.Port, true, null, context.SessionKey);
                }
            }

            // The command manager is released before the base closing logic runs.
            Dispose();
            base.WindowClosing(sender, e);
        }

        internal void ReloadMaster()
        {
            // A null or empty master list shows the waiting state and unlocks the port and
            // product-switch controls. Any master hides the waiting block, lists the master
            // addresses comma-separated, and locks those controls.
            if (Context.Masters == null || !Context.Masters.Any())
            {
                imgSuccessfulStatus.Visibility = Visibility.Collapsed;
                blcSuccessfulStatus.Visibility = Visibility.Collapsed;
                blcWaitMaster.Visibility = Visibility.Visible;
                txtMasterIP.Text = "";
                txtPort.IsEnabled = true;
                btnApplyPort.IsEnabled = true;
                btnSwitchProduct.IsEnabled = true;
                menuSwitchProduct.IsEnabled = true;
                txtWaitMaster2.IsEnabled = true;
            }
            else
            {
                imgSuccessfulStatus.Visibility = Visibility.Visible;
                blcSuccessfulStatus.Visibility = Visibility.Visible;
                blcWaitMaster.Visibility = Visibility.Collapsed;
                txtMasterIP.Text = String.Join(", ", Context.Masters.Select(s => s.IPAddress.ToString()).ToArray());
                txtPort.IsEnabled = false;
                btnApplyPort.IsEnabled = false;
                btnSwitchProduct.IsEnabled = false;
                menuSwitchProduct.IsEnabled = false;
                txtWaitMaster2.IsEnabled = false;
            }
        }
        #endregion
        
        #region 回收
        public void Dispose()
        {
            Dispose(true);
            // No finalizer needs to run once the managed resources are released here.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path releases the command manager.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // 如果对象已被释放，不抛异常。
            if (disposing && _commands != null)
                _commands.Dispose();
        }
        #endregion
    }
}
