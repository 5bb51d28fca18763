using EVVOLOR.Base.Core;
using EVVOLOR.Base.Tests;

namespace EVVOLOR.Base.Interfaces
{
    /// <summary>
    /// Writes the log of a run: one file per worker, and a shared file for errors outside a run.
    /// </summary>
    public interface ILogging
    {
        void Start(string _productName);

        void End();

        void StartTest(BaseTest test, ConnectionInfo slave);

        void EndTest(TestResult result, string testName, ConnectionInfo slave);

        void AddMessage(BaseTest test, ConnectionInfo slave, string message);

        string GetFileLog(ConnectionInfo slave);

        void WriteCommonText(string message);
    }
}
