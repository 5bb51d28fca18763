using EVVOLOR.Base.Core;
using System;
using System.Collections.Generic;

namespace EVVOLOR.Base.Tests
{
    /// <summary>
    /// A test of a product command. The master runs DoMaster, then sends the test to the worker,
    /// which runs DoSlave and sends back its result.
    /// </summary>
    [Serializable]
    public abstract class BaseTest : IDisposable
    {
        /// <summary>
        /// The kind of test, written in the log.
        /// </summary>
        public string TestType => GetType().Name;

        public List<ProductCommandParameter> Parameters { get; set; } = new List<ProductCommandParameter>();

        /// <summary>
        /// How long the master waits for the result, in milliseconds.
        /// </summary>
        public int Timeout { get; set; } = 10000;

        public int StartProgressPercent { get; set; }

        [field: NonSerialized]
        public event EventHandler<ProgressPercentEventArgs> OnChangeProgressPercent;

        [field: NonSerialized]
        public event EventHandler<AddLogEventArgs> OnAddLog;

        /// <summary>
        /// The master's side, run before the test is sent to the worker.
        /// </summary>
        public abstract void DoMaster(EVVOLORContext context, TestArgument argument);

        /// <summary>
        /// The worker's side.
        /// </summary>
        public abstract TestResult DoSlave(TestArgument argument);

        public virtual void Dispose()
        {
        }

        protected void ChangeProgressPercent(int progressPercent)
        {
            OnChangeProgressPercent?.Invoke(this, new ProgressPercentEventArgs { ProgressPercent = progressPercent });
        }

        protected void AddLog(string message)
        {
            OnAddLog?.Invoke(this, new AddLogEventArgs { Message = message });
        }
    }

    public class ProgressPercentEventArgs : EventArgs
    {
        public int ProgressPercent { get; set; }
    }

    public class AddLogEventArgs : EventArgs
    {
        public string Message { get; set; }
    }
}
