using EVVOLOR.Base.Tests;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;

namespace EVVOLOR.Base.Core
{
    /// <summary>
    /// One machine as the other side sees it: a worker row of the master, or a master that a
    /// worker serves. The columns of the master's list raise PropertyChanged, since commands
    /// change them from other threads.
    /// </summary>
    public class ConnectionInfo : INotifyPropertyChanged
    {
        private string _hostname;
        private IPAddress _ipAddress;
        private int _port;
        private bool _isConnected;
        private ProductRole _productRole;
        private bool? _checkStatus;

        public Guid ConnectionInfoID { get; } = Guid.NewGuid();

        public string Hostname { get { return _hostname; } set { _hostname = value; OnPropertyChanged(); } }

        public IPAddress IPAddress { get { return _ipAddress; } set { _ipAddress = value; OnPropertyChanged(); OnPropertyChanged(nameof(IPAndPort)); } }

        public IPAddress IPAddressV6 { get; set; }

        /// <summary>
        /// The master's own address as the worker reached it.
        /// </summary>
        public IPAddress FromIPAddress { get; set; }

        public int Port { get { return _port; } set { _port = value; OnPropertyChanged(); OnPropertyChanged(nameof(IPAndPort)); } }

        public bool IsConnected { get { return _isConnected; } set { _isConnected = value; OnPropertyChanged(); } }

        public bool IsMasterIp { get; set; }

        public ProductRole ProductRole { get { return _productRole; } set { _productRole = value; OnPropertyChanged(); } }

        /// <summary>
        /// Null while the role's tests are unfinished, then whether all of them succeeded.
        /// </summary>
        public bool? CheckStatus { get { return _checkStatus; } set { _checkStatus = value; OnPropertyChanged(); } }

        public SymmetricKey SessionKey { get; set; }

        public string PublicKey { get; set; }

        public string IPAndPort => $"{IPAddress}:{Port}";

        /// <summary>
        /// The name of this row's log file: one file per address and role.
        /// </summary>
        public string FileLogName
        {
            get
            {
                var invalid = Path.GetInvalidFileNameChars();
                return new string($"{IPAddress}_{ProductRole?.Name}.txt".Select(c => invalid.Contains(c) ? '_' : c).ToArray());
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
