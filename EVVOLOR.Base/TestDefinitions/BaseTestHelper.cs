namespace EVVOLOR.Base.Tests
{
    public static class BaseTestHelper
    {
        /// <summary>
        /// Creates the test that the command's Execute names, carrying the command's parameters;
        /// null when Execute names none.
        /// </summary>
        public static BaseTest FindTest(ProductCommand command)
        {
            BaseTest test;
            switch (command?.Execute?.Trim())
            {
                case nameof(TcpPortTest):
                    test = new TcpPortTest();
                    break;
                default:
                    return null;
            }
            test.Parameters.AddRange(command.Parameters);
            return test;
        }
    }
}
