using System.Net;

namespace EVVOLOR.Base.Tests
{
    /// <summary>
    /// The addresses of both sides of a test run.
    /// </summary>
    public class TestArgument
    {
        public IPAddress MasterIP { get; set; }

        public IPAddress MasterIPv6 { get; set; }

        public IPAddress SlaveIP { get; set; }

        public IPAddress SlaveIPv6 { get; set; }

        public string CustomParam { get; set; }
    }
}
