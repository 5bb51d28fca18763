/*
 * Checks ProductConfigurationReader against the SampleProduct.xml in the base directory and
 * against small XML written to temporary files. It then checks Validate and
 * BaseTestHelper.FindTest on what was read.
 */
using System;
using System.IO;
using System.Linq;
using EVVOLOR.Base.Tests;
using EVVOLOR.Core;
using Xunit;

namespace EVVOLOR.Tests
{
    public class ProductConfigurationTests
    {
        private static readonly string SamplePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleProduct.xml");

        private static ProductConfiguration Read(string xml)
        {
            // GetTempFileName creates an empty file. The finally deletes it even when Reader
            // throws, so the exception test leaves nothing behind.
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, xml);
                return new ProductConfigurationReader().Reader(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// One role with a single command and no parameters is enough for both of Validate's rules.
        /// </summary>
        private static string Role(string name, string execute)
        {
            return $"<ProductRole><Name>{name}</Name><Commands><ProductCommand><Execute>{execute}</Execute></ProductCommand></Commands></ProductRole>";
        }

        [Fact]
        public void TheShippedSampleReadsAndValidates()
        {
            var config = new ProductConfigurationReader().Reader(SamplePath);

            Assert.Equal("Sample product", config.Name);
            Assert.Equal("1.0", config.Version);
            // The roles keep the file's order, so index 0 is Server and index 1 is Client.
            Assert.Equal(new[] { "Server", "Client" }, config.Roles.Select(r => r.Name));
            var command = config.Roles[1].Commands.Single();
            Assert.Equal("TcpPortTest", command.Execute);
            Assert.NotNull(command.FailShowLink.Href);
            Assert.Equal("5200", command.Parameters.Single(p => p.Name == "Port").Value);
            // IDs are new Guids for each command object and are not read from the file, so two
            // commands always differ.
            Assert.NotEqual(config.Roles[0].Commands[0].ProductCommandID, command.ProductCommandID);
            Assert.Empty(config.Validate());
        }

        [Fact]
        public void ValidateReportsEachRule()
        {
            var unknownTest = Read($"<ProductConfiguration><Roles>{Role("Server", "NoSuchTest")}</Roles></ProductConfiguration>");
            // " server " lowers and trims to "server", the same key as "Server", so this gives one
            // duplicate error. Both commands name TcpPortTest, so no unknown-test error adds to
            // it.
            var sameName = Read($"<ProductConfiguration><Roles>{Role("Server", "TcpPortTest")}{Role(" server ", "TcpPortTest")}</Roles></ProductConfiguration>");

            Assert.Contains("NoSuchTest", Assert.Single(unknownTest.Validate()));
            // Single also proves that no other rule fired.
            Assert.Contains("server", Assert.Single(sameName.Validate()));
        }

        [Fact]
        public void AFileThatIsNoConfigurationThrowsInvalidOperation()
        {
            // A root element other than the configuration's must throw rather than give an empty
            // configuration.
            Assert.Throws<InvalidOperationException>(() => Read("<Something><Else /></Something>"));
        }

        [Fact]
        public void FindTestCreatesTheNamedTestWithItsParameters()
        {
            // Server's first command carries Port 5100, while Client's carries 5200.
            var command = new ProductConfigurationReader().Reader(SamplePath).Roles[0].Commands[0];

            var test = Assert.IsType<TcpPortTest>(BaseTestHelper.FindTest(command));
            Assert.Equal("5100", test.Parameters.Single(p => p.Name == "Port").Value);
            // An unknown Execute name falls to the switch's default and gives null.
            Assert.Null(BaseTestHelper.FindTest(new ProductCommand { Execute = "NoSuchTest" }));
        }
    }
}
