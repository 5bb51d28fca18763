/*
 * Turns NetworkCommand objects into bytes and back for the TCP and UDP helpers, using
 * BinaryFormatter with optional symmetric encryption. Outgoing commands are serialized and then
 * encrypted with the caller's session key. Incoming bytes are decrypted with the session key of
 * the master or slave whose IP sent them, then read through a binder that limits which types can
 * be built. Read failures become null, except an assembly-loading failure, which becomes a
 * DifferenceDllException. Subclasses report their errors through the Error event and share one
 * cancellation source between Start and Stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using EVVOLOR.Base.Core;
using EVVOLOR.Networks.Commands;

namespace EVVOLOR.Networks
{
    /// <summary>
    /// Payload of the Error event: the caught exception and the "ip:port" being sent to, or an
    /// empty string when a listener failed.
    /// </summary>
    public class ProtocolErrorEventArgs : EventArgs
    {
        public ProtocolErrorEventArgs(Exception exception, string destinationIP)
        {
            Exception = exception;
            DestinationIP = destinationIP;
        }

        public Exception Exception { get; }

        public string DestinationIP { get; }
    }

    public abstract class BaseProtocolHelper
    {
        public event EventHandler<ProtocolErrorEventArgs> Error;

        /// <summary>
        /// Each subclass Start creates this source, and Stop cancels it once; listen loops check
        /// its token only between messages.
        /// </summary>
        protected CancellationTokenSource CancellationToken { get; set; }

        protected virtual void OnError(ProtocolErrorEventArgs e)
        {
            Error?.Invoke(this, e);
        }

        /// <summary>
        /// The whole serialized frame is encrypted, so the receiver must find the same key before
        /// deserializing; a null key sends it in the clear.
        /// </summary>
        protected byte[] ToByteArray(SymmetricKey sessionKey, NetworkCommand networkCommand)
        {
            var bytes = ToByteArray(networkCommand);
            if (sessionKey != null)
            {
                bytes = CryptoHelper.EncryptWithSymmetricKey(sessionKey, bytes);
            }                
            return bytes;
        }

        protected byte[] ToByteArray(NetworkCommand networkCommand)
        {
            using (var stream = new MemoryStream())
            {
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Serialize(stream, networkCommand);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Slaves are searched only when no master matches the IP. A matching peer with no session
        /// key, or no match at all, leaves the bytes unchanged. The IP is compared as text in
        /// IPAddress.ToString form.
        /// </summary>
        protected NetworkCommand FromByteArray(EVVOLORContext context, byte[] arrBytes, string sourceIP)
        {
            var connection = context?.Masters.FirstOrDefault(f => f.IPAddress.ToString() == sourceIP);
            if (connection != null)
            {
                if (connection.SessionKey != null)
                {
                    arrBytes = CryptoHelper.DecryptWithSymmetricKey(connection.SessionKey, arrBytes);
                }
            }
            else
            {
                var slave = context.Slaves.FirstOrDefault(f => f.IPAddress.ToString() == sourceIP);
                if (slave?.SessionKey != null)
                {
                    arrBytes = CryptoHelper.DecryptWithSymmetricKey(slave.SessionKey, arrBytes);
                }
            }
            return FromByteArray(arrBytes);
        }

        /// <summary>
        /// Any bytes that cannot be read as a NetworkCommand, including a type the binder refuses,
        /// give null, which callers treat as a rejected frame.
        /// </summary>
        protected NetworkCommand FromByteArray(byte[] arrBytes)
        {
            try
            {
                using (var memStream = new MemoryStream())
                {
                    var binForm = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter { Binder = new CommandBinder() };
                    memStream.Write(arrBytes, 0, arrBytes?.Length ?? 0);
                    memStream.Seek(0, SeekOrigin.Begin);
                    return (NetworkCommand)binForm.Deserialize(memStream);
                }
            }
            catch (System.Runtime.Serialization.SerializationException serializationError)
            {
                // Only a mscorlib-sourced error whose stack passes through GetAssembly becomes
                // DifferenceDllException, which the TCP listener answers with status 2.
                if (serializationError.Source == "mscorlib")
                {
                    if (serializationError.StackTrace?.Contains("GetAssembly") == true)
                    {
                        throw new DifferenceDllException(serializationError);
                    }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }       

        /// <summary>
        /// Any host may send a message, so the formatter builds only the types that commands carry:
        /// the program's own and the few framework types among their fields. Any other type ends
        /// the read.
        /// </summary>
        private sealed class CommandBinder : SerializationBinder
        {
            /// <summary>
            /// IsAllowed accepts every type from index 0 and 1; the last two assemblies are only
            /// searched so that framework types can be found by name.
            /// </summary>
            private static readonly Assembly[] Assemblies =
            {
                typeof(NetworkCommand).Assembly, typeof(SymmetricKey).Assembly, typeof(object).Assembly, typeof(IPAddress).Assembly
            };

            /// <summary>
            /// The last entry is the generic definition of the default string comparer's runtime
            /// type, which a Dictionary writes out beside its entries.
            /// </summary>
            private static readonly Type[] Generics =
            {
                typeof(List<>), typeof(Dictionary<,>), typeof(KeyValuePair<,>), EqualityComparer<string>.Default.GetType().GetGenericTypeDefinition()
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Only the simple name is compared, so a sender built with another version of an
                // assembly still binds here.
                var name = new AssemblyName(assemblyName).Name;
                var type = Assemblies.FirstOrDefault(a => a.GetName().Name == name)?.GetType(typeName);
                if (type == null || !IsAllowed(type))
                {
                    throw new SerializationException("A command does not carry the type " + typeName + ", " + assemblyName);
                }
                return type;
            }

            private static bool IsAllowed(Type type)
            {
                if (type.IsArray)
                {
                    return IsAllowed(type.GetElementType());
                }
                if (type.IsGenericType)
                {
                    // Example: List<string> passes because List<> is listed and string is allowed;
                    // Dictionary<string, object> fails because object is neither primitive nor
                    // from the program's assemblies.
                    return Generics.Contains(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsAllowed);
                }
                return type.Assembly == Assemblies[0] || type.Assembly == Assemblies[1] || type.IsPrimitive || type.IsEnum
                    || type == typeof(string) || type == typeof(Guid) || type == typeof(IPAddress);
            }
        }
    }
}
