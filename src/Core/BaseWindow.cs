/*
 * Shared base for the app's WPF windows. It holds the shared context and the TCP and UDP protocol
 * objects, shows most protocol errors as message dialogs, and lets the user load a product
 * configuration XML. Loading a configuration replaces the product name, version and roles in the
 * context, with a "no role selected" entry placed first. A master window then resets its slaves
 * and results in place. Any other window stops listening, sets a flag so the later close does not
 * stop the protocols a second time, adds the machine's own IPv4 addresses as slaves, opens a
 * master window and closes itself. The port text box handlers accept only digits and mark values
 * that differ from the context's port.
 */
using EVVOLOR.Base.Core;
using EVVOLOR.Base.Interfaces;
using EVVOLOR.Base.Tests;
using EVVOLOR.Networks;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EVVOLOR.Core
{
    /// <summary>
    /// Derived windows must implement PortAddressAlreadyInUse and may override the listening,
    /// closing, error and menu handlers.
    /// </summary>
    public abstract class BaseWindow : Window
    {
        /// <summary>
        /// When switching to master, the MasterWindow is given this same context instance, so roles
        /// and slaves carry over.
        /// </summary>
        internal EVVOLORContext Context;
        internal ITcpProtocol tcpProtocol;
        internal IUdpProtocol udpProtocol;

        /// <summary>
        /// Set after listening was stopped during the switch to master, so the StopListening call
        /// made while closing returns at once. StartListening clears it.
        /// </summary>
        private bool _skipStopListening;
        /// <summary>
        /// Name of the placeholder role kept first in ProductRoles. Logging skips any slave whose
        /// role has this name.
        /// </summary>
        protected string NOROLESELECTED { get; private set; } = Properties.Resources.Ddl_ItemText_NoRoleSelected;
        private readonly IProductConfigurationReader configurationReader;

        public BaseWindow(EVVOLORContext context, ITcpProtocol tcpProtocol, IUdpProtocol udpProtocol)
        {
            Context = context;
            this.tcpProtocol = tcpProtocol;
            this.udpProtocol = udpProtocol;
            configurationReader = new ProductConfigurationReader();
            // Either protocol may be null here, so each error handler is attached only when its
            // protocol exists.
            if (udpProtocol != null)
            {
                this.udpProtocol.Error += OnError;
            }
            if (tcpProtocol != null)
            {
                this.tcpProtocol.Error += OnError;
            }
            // WindowClosing stops listening and detaches the error handlers attached above.
            Closing += WindowClosing;
        }

        protected void BtnSwitchProductClick(object sender, RoutedEventArgs e)
        {
            // CodeBase is a URI, so its path is unescaped (for example "%20" back to a space)
            // before the directory is taken. The dialog then opens in the folder of the executing
            // assembly.
            var codeBase = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            var base_dir = Path.GetDirectoryName(Uri.UnescapeDataString(codeBase.Path));
            var openFileDialog = new OpenFileDialog
            {
                // Set filter for file extension and default file extension 
                DefaultExt = ".xml",
                Filter = "Configuration file (*.xml)|*.xml",
                InitialDirectory = base_dir
            };
            if (openFileDialog.ShowDialog() == true)
            {
                var path = openFileDialog.FileName;
                // The extension check ignores case, as the dialog filter does, so "config.XML" is
                // read too.
                if (!string.Equals(Path.GetExtension(path), ".xml", StringComparison.OrdinalIgnoreCase))
                {
                    new ErrorMessageWindow(this, Properties.Resources.Error_WrongConfigurationFileFormat, null, 300, false).ShowDialog();
                    return;
                }
                try
                {
                    // XmlSerializer wraps parse failures in InvalidOperationException, which is
                    // caught below and shown with its inner message.
                    var config = configurationReader.Reader(path);
                    var buildErrors = config.Validate();
                    // If validation fails, each error is shown as a bullet line and the context is
                    // left unchanged.
                    if (buildErrors.Any())
                    {
                        new ErrorMessageWindow(this, "",
                            "• " + string.Join("\n• ", buildErrors.ToArray()), 500, false).ShowDialog();
                        return;
                    }
                    Context.ProductName = config.Name;
                    Context.ProductVersion = config.Version;
                    // The placeholder role is added first so that FirstOrDefault on ProductRoles
                    // returns it as the default role for slaves.
                    Context.ProductRoles.Clear();
                    Context.ProductRoles.Add(new ProductRole
                    {
                        Description = Properties.Resources.Skip_slave,
                        Name = NOROLESELECTED,
                        Commands = new List<Base.Tests.ProductCommand>()
                    });
                    config.Roles.ForEach(d => Context.ProductRoles.Add(d));
                    if (this is MasterWindow window)
                    {
                        window.TestResults = new List<TestInfo>();
                        foreach (var s in Context.Slaves)
                        {
                            // Each slave is reset to the placeholder role and its check status is
                            // cleared, so roles chosen for the previous product do not carry over.
                            s.ProductRole = Context.ProductRoles.FirstOrDefault();
                            s.CheckStatus = null;
                        }
                        window.InitProductName();
                    }
                    else
                    {
                        // The order matters. Stopping comes first, then the flag is set, so the
                        // Close below reaches StopListening again through WindowClosing and
                        // returns early.
                        StopListening();
                        _skipStopListening = true;
                        // Must run after ProductRoles is filled, because each added slave takes
                        // the first role.
                        AddLocalIpsAsSlaves();

                        new MasterWindow(Context, new Logging()).Show();
                        Close();
                    }
                }
                catch (InvalidOperationException exc)
                {
                    var error = exc.Message;
                    // With no inner exception, the message simply ends with a newline.
                    error += "\n" + exc.InnerException?.Message;
                    new ErrorMessageWindow(null, error, null, 500, false).ShowDialog();
                }
                catch
                {
                    // Any other failure, such as an unreadable file, is reported as a wrong file
                    // format.
                    new ErrorMessageWindow(this, Properties.Resources.Error_WrongConfigurationFileFormat, null, 300, false).ShowDialog();
                }
            }
        }

        /// <summary>
        /// Adds one connected slave for each local IPv4 address, marked as the master IP and given
        /// the first role in ProductRoles. All of these slaves share this machine's host name and
        /// the context port.
        /// </summary>
        protected void AddLocalIpsAsSlaves()
        {
            foreach (var ep in NetworkHelper.GetLocalIp(AddressFamily.InterNetwork))
            {
                Context.Slaves.Add(new ConnectionInfo
                {
                    IsConnected = true,
                    IPAddress = ep,
                    Port = Context.Port,
                    Hostname = System.Net.Dns.GetHostName(),
                    IPAddressV6 = NetworkHelper.GetIPv6ByIPv4(ep),
                    FromIPAddress = ep,
                    IsMasterIp = true,
                    ProductRole = Context.ProductRoles.FirstOrDefault()
                });
            }
        }

        protected void TxtPortPreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // The text can hold several characters at once, for example from an input method, so
            // each of them must be a digit.
            if (e?.Text.All(Char.IsNumber) == true)
            {
                e.Handled = false;
            }
            else
            {
                e.Handled = true;
            }
            base.OnPreviewTextInput(e);
        }

        protected void TxtPortPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The space key is blocked at key down, so no spaces reach the port text.
            if (e?.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        protected void TxtPortTextChanged(object sender, TextChangedEventArgs e)
        {
            var txt = (TextBox)sender;
            // The comparison uses the trimmed text. With port 5000, " 5000 " gets the default
            // style and "5001" gets the warning style.
            if (txt?.Text.Trim() != Context.Port.ToString())
            {
                txt.Style = FindResource("WarningTextBoxStyle") as Style;
            }
            else
            {
                // The box's Tag, when set, names the style to restore. Otherwise
                // DefaultTextBoxStyle is used.
                txt.Style = FindResource(txt.Tag ?? "DefaultTextBoxStyle") as Style;
            }
        }

        protected virtual void OnError(object sender, ProtocolErrorEventArgs e)
        {
            // Only socket errors are sorted by their code. Any other exception is shown with its
            // message.
            if (e?.Exception is SocketException ex)
            {
                switch (ex.SocketErrorCode)
                {
                    // Thrown when we shut down the listening of the udp
                    case SocketError.Interrupted:
                    // These codes are ignored without a dialog.
                    case SocketError.AddressNotAvailable:
                    case SocketError.NetworkUnreachable:
                    case SocketError.ConnectionRefused:
                        break;
                    case SocketError.AccessDenied:
                    case SocketError.AddressAlreadyInUse:
                        // Both AccessDenied and AddressAlreadyInUse are treated as a port already
                        // in use, and the derived window decides what to do.
                        PortAddressAlreadyInUse();
                        break;
                    case SocketError.TimedOut:
                        // A timeout is reported only in a slave window, with the destination IP
                        // inserted into the firewall message.
                        if (this is SlaveWindow)
                        {
                            // Dispatcher.Invoke runs the dialog on the application's UI thread and
                            // blocks the caller until the dialog is closed.
                            Application.Current.Dispatcher?.Invoke(new Action(() =>
                            {
                                new ErrorMessageWindow(this, "", string.Format(Properties.Resources.Error_Firewall, e.DestinationIP), 560, false).ShowDialog();
                            }));
                        }
                        break;
                    default:
                        Application.Current.Dispatcher?.Invoke(new Action(() =>
                        {
                            new ErrorMessageWindow(this, "", e.Exception.Message, 500, false).ShowDialog();
                        }));
                        break;
                }
            }
            else
            {
                Application.Current.Dispatcher?.Invoke(new Action(() =>
                {
                    new ErrorMessageWindow(this, "", e.Exception.Message, 500, false).ShowDialog();
                }));
            }
        }

        /// <summary>
        /// Called for the AccessDenied and AddressAlreadyInUse socket errors.
        /// </summary>
        protected abstract void PortAddressAlreadyInUse();

        protected virtual void StopListening()
        {
            if (_skipStopListening)
            {
                return;
            }
            udpProtocol.Stop();
            tcpProtocol.Stop();
        }

        /// <summary>
        /// The base version only clears the skip flag. Derived windows override it to start their
        /// protocols.
        /// </summary>
        protected virtual void StartListening()
        {
            _skipStopListening = false;
        }

        protected virtual void WindowClosing(object sender, EventArgs e)
        {
            // StopListening is a no-op when the window is closing after a switch to master.
            StopListening();
            udpProtocol.Error -= OnError;
            tcpProtocol.Error -= OnError;
        }

        protected virtual void AboutMenuItemClick(object sender, RoutedEventArgs e)
        {
            new AboutWindow(this).ShowDialog();
        }

        protected virtual void ExitMenuItemClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
