using EVVOLOR.Base.Tests;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace EVVOLOR.Base.Core
{
    /// <summary>
    /// State shared by the windows and the commands: the loaded product, the workers of a master,
    /// the masters of a worker and the port both protocols use.
    /// </summary>
    public class EVVOLORContext
    {
        public string ProductName { get; set; }

        public string ProductVersion { get; set; }

        /// <summary>
        /// The role combo of each worker row binds to it.
        /// </summary>
        public ObservableCollection<ProductRole> ProductRoles { get; } = new ObservableCollection<ProductRole>();

        /// <summary>
        /// The master's list of workers binds to it.
        /// </summary>
        public ObservableCollection<ConnectionInfo> Slaves { get; } = new ObservableCollection<ConnectionInfo>();

        /// <summary>
        /// The masters this machine serves as a worker.
        /// </summary>
        public List<ConnectionInfo> Masters { get; } = new List<ConnectionInfo>();

        public int Port { get; set; } = 5000;

        public AsymmetricKeys AsymmetricKeys { get; set; }
    }
}
