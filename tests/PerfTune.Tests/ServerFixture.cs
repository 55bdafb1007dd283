using System;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.ServerConsole;
using Intel.Utilities;
using Xunit;

namespace PerfTune.Tests
{
    /// <summary>
    /// The server as its console program starts it, once for the tests of the "Server" collection: every subsystem
    /// initialised on the simulated machine, the IPC channel open. The virtual device processor keeps process-wide
    /// state, so there is one server per test process.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public ServerFixture()
        {
            PerfTuneServerConsole.Main(new string[0]);
            Service = IoC.Resolve<IService>();
            Assert.True(Service.Initialized, "the server completed its initialization");
        }

        public IService Service { get; private set; }

        public void Dispose()
        {
            PerfTuneServerConsole.ServerConsoleStop();
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// Tests that change process-wide state (the IoC container, the server's IPC port): they run alone, after the
    /// other collections, when the in-process server has stopped.
    /// </summary>
    [CollectionDefinition("Alone", DisableParallelization = true)]
    public class AloneCollection
    {
    }
}
