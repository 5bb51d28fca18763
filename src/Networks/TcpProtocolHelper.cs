/*
 * Sends one command per TCP connection and receives commands on a listening port, answering each
 * with a one-byte status. The sender writes the serialized, optionally encrypted frame, shuts down
 * its sending side and waits for that byte. The byte is 1 when the command was queued, 2 when an
 * assembly could not be loaded, and 0 otherwise, which makes the sender retry. Start blocks its
 * thread accepting connections until Stop cancels the shared source and stops the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EVVOLOR.Networks.Commands;
using EVVOLOR.Base.Core;
using EVVOLOR.Commands;
using EVVOLOR.Properties;

namespace EVVOLOR.Networks
{
    public class TcpProtocolHelper : BaseProtocolHelper, ITcpProtocol
    {
        private TcpListener _listener;

        public TcpProtocolHelper()
        {
        }

        /// <summary>
        /// Makes at most five connections, retrying only while the reply byte stays 0; a connect
        /// timeout leaves the loop instead of retrying. Example: replies 0, 0, 1 take three
        /// connections and give IsSuccess true.
        /// </summary>
        public SendProtocolResult Send(NetworkCommand networkCommand, int port, bool notWaitResult = false, IPAddress from = null, SymmetricKey sessionKey = null)
        {
            var result = new SendProtocolResult();
            TcpClient client = null;
            try
            {
                // A fire-and-forget send waits 2 seconds to connect instead of 20, and on timeout
                // it returns a failed result without raising Error.
                var timeoutSeconds = notWaitResult == true ? 2 : 20; // seg
                var repetitions = 5;
                byte[] response = new byte[1] { 0 };
                do
                {
                    // With from set, the local socket is bound to that address on the same port
                    // number as the destination.
                    client = from != null ? new TcpClient(new IPEndPoint(from, port)) : new TcpClient();
                    // Reset on each attempt, so a read that returns no bytes counts as 0 and
                    // causes a retry.
                    response = new byte[1] { 0 };

                    var asynResult = client.BeginConnect(networkCommand?.DestinationIP, port, null, null);
                    if (!asynResult.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(timeoutSeconds)))
                    {
                        if (notWaitResult == true)
                        {
                            return new SendProtocolResult();
                        }
                        throw new SocketException((int)SocketError.TimedOut);
                    }
                    client.EndConnect(asynResult);

                    var bytesFrame = ToByteArray(sessionKey, networkCommand);
                    var stream = client.GetStream();
                    stream.Write(bytesFrame, 0, bytesFrame.Length);
                    // The frame has no length, so the listener reads it up to this end of sending.
                    client.Client.Shutdown(SocketShutdown.Send);
                    stream.Read(response, 0, response.Length);
                    stream.Close();
                    client.Close();

                    repetitions--;
                } while (repetitions > 0 && (response == null || response[0] == 0));

                if (response != null && response[0] == 2) // estandés que no tengo la dll necesaria
                {
                    result.IsSuccess = false;
                    result.MessageError = Resources.Error_DllNotFound;
                } 
                else
                {
					result.IsSuccess = response != null && response[0] == 1;
				}
            }
            catch (Exception ex)
            {
                // Any failure, including a connect timeout while waiting for the result, is
                // reported here, and the result keeps IsSuccess false.
                OnError(new ProtocolErrorEventArgs(ex, networkCommand.DestinationIP + ":" + port.ToString()));
			}
            finally
            {
                client?.Close();
            }
            return result;
        }

        /// <summary>
        /// Handles connections one at a time. Any exception, from a client or from Stop, ends the
        /// whole loop and stops the listener.
        /// </summary>
        public void Start(EVVOLORContext context, CommandsManager commands)
        {
            if (context == null)
            {
                return;
            }
            CancellationToken = new CancellationTokenSource();
            var cancellationToken = CancellationToken.Token;
            TcpClient client = null;
            try
            {
                _listener = new TcpListener(System.Net.IPAddress.Any, context.Port);
                _listener.Start();
                while (true)
                {
                    // Stop also stops the listener, which makes a pending accept throw into the
                    // catch below.
                    if (cancellationToken.IsCancellationRequested)
					{
                        return;
					}
                        
                    client = _listener.AcceptTcpClient();
                    var stream = client.GetStream();

                    var received = new MemoryStream();
                    // Reads until the sender shuts down its sending side, because frames carry no
                    // length.
                    stream.CopyTo(received);
                    var message = received.ToArray();

                    string sourceIP = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                    NetworkCommand resultCommand = null;
                    // Stays 0 for a frame that could not be read, which tells the sender to retry.
                    var bytesResponse = new byte[1];
                    try
                    {
                        resultCommand = FromByteArray(context, message, sourceIP);
                    }
                    catch (DifferenceDllException)
                    {
                        bytesResponse = new byte[] { 2 };
                    }

                    if (resultCommand != null)
                    {
                        resultCommand.SourceIP = sourceIP;
                        // The command is queued before status 1 is written, so a success reply
                        // means it was added.
                        commands?.Add(resultCommand);
                        bytesResponse = new byte[] { 1 };
                        stream.Write(bytesResponse, 0, bytesResponse.Length);
                    }
                    else
                    {
                        stream.Write(bytesResponse, 0, bytesResponse.Length);
                    }

                    stream.Close();
                    client.Close();
                }
            }
            catch (Exception ex)
            {
                OnError(new ProtocolErrorEventArgs(ex, ""));
			}
            finally
            {
                client?.Close();
                _listener?.Stop();
            }
        }

        public void Stop()
        {
            // The guard keeps a second Stop from cancelling or disposing the same source again.
            if (CancellationToken != null && !CancellationToken.IsCancellationRequested)
            {
                CancellationToken.Cancel();
                CancellationToken.Dispose();
            }
            _listener?.Stop();
        }
    }
}
