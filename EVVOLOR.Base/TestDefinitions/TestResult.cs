/*
 * A test's outcome as the worker sends it back: an overall status, plus one entry for each checked
 * parameter with its own status and a value or message.
 */
using System;
using System.Collections.Generic;

namespace EVVOLOR.Base.Tests
{
    [Serializable]
    public class TestResult
    {
        public TestStatusEnum TestStatus { get; set; }

        public List<TestParamsResult> ParamsResult { get; set; } = new List<TestParamsResult>();
    }

    [Serializable]
    public class TestParamsResult
    {
        public TestParamsResult(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        public TestStatusEnum TestStatus { get; set; }

        public string Value { get; set; }
    }

    public enum TestStatusEnum
    {
        /// <summary>
        /// This is the status of a new TestResult.
        /// </summary>
        None,
        InProgress,
        Successfull,
        Failed,
        Timeout
    }
}
