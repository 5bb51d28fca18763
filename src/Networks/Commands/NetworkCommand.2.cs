using System;

namespace EVVOLOR.Networks.Commands
{
    public enum NetworkCommandEnum
    {
        Search,
        Ready,
        CloseSlave,
        CloseMaster,
        TestRun,
        TestStop,
        TestProgress,
        TestResult,
    }

    /// <summary>
    /// Explicit values starting at 1, so the default 0 does not match any parameter type.
    /// </summary>
    [Serializable]
    public enum NetworkCommandParameterType
    {
        PublicKey = 1,
        SessionKey = 2
    }
}
