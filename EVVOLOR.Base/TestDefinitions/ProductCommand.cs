using System;
using System.Collections.Generic;

namespace EVVOLOR.Base.Tests
{
    /// <summary>
    /// One test of a role: Execute names the test that BaseTestHelper creates.
    /// </summary>
    public class ProductCommand
    {
        /// <summary>
        /// A new one for each command read; the file does not hold it.
        /// </summary>
        public Guid ProductCommandID { get; } = Guid.NewGuid();

        public string Execute { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// The link or file that a failed test offers.
        /// </summary>
        public FailShowLink FailShowLink { get; set; }

        public List<ProductCommandParameter> Parameters { get; set; } = new List<ProductCommandParameter>();
    }

    public class FailShowLink
    {
        public string Href { get; set; }
    }

    [Serializable]
    public class ProductCommandParameter
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
