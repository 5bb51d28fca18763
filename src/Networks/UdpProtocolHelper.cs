/*
 * Sends and receives commands as single datagrams, with no reply and no encryption. Start blocks,
 * handing each readable datagram to the commands manager, until Stop or Dispose closes the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EVVOLOR.Networks.Commands;
using EVVOLOR.Commands;

namespace EVVOLOR.Networks
{
    public class UdpProtocolHelper : BaseProtocolHelper, IUdpProtocol, IDisposable
    {
        private UdpClient _listener;

        public UdpProtocolHelper()
        {
        }

        /// <summary>
        /// The destination is parsed before the try, so a null or malformed IP throws to the caller
        /// instead of raising Error.
        /// </summary>
        public void Send(NetworkCommand networkCommand, int port, IPEndPoint from = null)
        {
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(networkCommand?.DestinationIP), port);
            var bytesFrame = ToByteArray(networkCommand);
            UdpClient client = null;
            try
            {
                client = from != null ?  new UdpClient(from) : new UdpClient();
                client.Send(bytesFrame, bytesFrame.Length, endPoint);
            }
            catch (Exception ex)
            {
                OnError(new ProtocolErrorEventArgs(ex, networkCommand?.DestinationIP + ":" + port.ToString()));
			}
            finally
            {
                client?.Close();
			}
        }

        /// <summary>
        /// A port that cannot be bound raises Error and returns at once; otherwise this blocks
        /// until the socket is closed or an exception occurs.
        /// </summary>
        public void Start(CommandsManager commands, int port)
        {
            CancellationToken = new CancellationTokenSource();
            var cancellationToken = CancellationToken.Token;
            IPEndPoint localEndPoint;
            
            try
            {
                _listener = new UdpClient(port);
            }
            catch (Exception ex)
            {
                OnError(new ProtocolErrorEventArgs(ex, ""));
                return;
            }
            localEndPoint = new IPEndPoint(IPAddress.Any, port);
            try
            {
                while (true)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    // Receive overwrites localEndPoint with the sender's endpoint, whose address
                    // becomes the command's SourceIP.
                    var bytes = _listener.Receive(ref localEndPoint);
                    // Without a context nothing is decrypted. Unreadable datagrams are dropped,
                    // but a DifferenceDllException reaches the outer catch and ends the loop.
                    var resultCommand = FromByteArray(bytes);
                    if (resultCommand != null)
                    {
                        resultCommand.SourceIP = localEndPoint.Address.ToString();
                        commands?.Add(resultCommand);
                    }
                }
            }
            catch (Exception ex)
            {
                OnError(new ProtocolErrorEventArgs(ex, ""));
			}
            finally
            {
                _listener?.Close();
            }
        }

        public void Stop()
        {
            if (CancellationToken != null && !CancellationToken.IsCancellationRequested)
            {
                CancellationToken.Cancel();
                CancellationToken.Dispose();
            }
            _listener?.Close();
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only closes the listener; the one caller passes true.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (null != _listener)
                {
                    _listener.Close();
                }
            }
        }
        #endregion
    }
}
