using System;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.ServerConsole;
using Intel.Utilities;
using Microsoft.Win32;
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
        // the registry power manager (PowerManagerReg), chosen at start: the simulated machine is on AC power
        private const string PowerKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Intel\XTUservice";

        public ServerFixture()
        {
            // These are written before Main because the power manager is chosen at start.
            // DebugPowerMode 1 starts it on AC.
            Registry.SetValue(PowerKey, "DebugPowerEnabled", 1);
            Registry.SetValue(PowerKey, "DebugPowerMode", 1);
            PerfTuneServerConsole.Main(new string[0]);
            Service = IoC.Resolve<IService>();
            // Main returns once the server runs. If Initialized is false, every test of the
            // collection would run against a half-started server.
            Assert.True(Service.Initialized, "the server completed its initialization");
        }

        public IService Service { get; private set; }

        public void Dispose()
        {
            // The server stops before the debug values it reads are removed.
            PerfTuneServerConsole.ServerConsoleStop();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Intel\XTUservice", true))
            {
                // DeleteValue throws when a value is absent. The constructor always set both.
                key.DeleteValue("DebugPowerEnabled");
                key.DeleteValue("DebugPowerMode");
            }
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
