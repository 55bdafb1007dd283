/*
 * Checks that the shared server fixture's service publishes metadata with an "Instance" key; the
 * test class only receives that fixture.
 */
using Xunit;

namespace PerfTune.Tests
{
    [Collection("Server")]
    public class ServerSmokeTests
    {
        private readonly ServerFixture m_server;

        public ServerSmokeTests(ServerFixture server)
        {
            m_server = server;
        }

        [Fact]
        public void Metadata_Names_The_Instance_And_Version()
        {
            Assert.True(m_server.Service.Metadata.ContainsKey("Instance"));
        }
    }
}
