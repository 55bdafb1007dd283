/*
 * Tests two shared utilities apart from the server: the container's singleton and instance
 * registrations and their reset by CleanUp, and a formatted error line reaching a listener on the
 * logger's static Listeners event. It sits in a collection of its own.
 */
using System;
using System.Collections.Generic;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.Utilities;
using Xunit;

namespace PerfTune.Tests
{
    /// <summary>
    /// Marker types used only for container registration.
    /// </summary>
    public interface IThing { }

    public class Thing : IThing { }

    [Collection("Alone")]
    public class UtilitiesTests
    {
        [Fact]
        public void IoC_Singletons_Resolve_To_One_Object_And_Instances_To_The_Given_One()
        {
            // Starts from an empty container so earlier registrations do not decide the result.
            IoC.CleanUp();
            IoC.RegisterSingleton<IThing, Thing>();
            Assert.Same(IoC.Resolve<IThing>(), IoC.Resolve<IThing>());

            var given = new Thing();
            IoC.RegisterInstance<IThing>(given);
            Assert.Same(given, IoC.Resolve<IThing>());

            IoC.CleanUp();
            // After CleanUp the concrete type still resolves, but to a new object rather than the
            // given one.
            Assert.NotSame(given, IoC.Resolve<Thing>());
        }

        [Fact]
        public void A_Trace_Line_Reaches_The_Listeners_With_Its_Level()
        {
            var heard = new List<LoggerEventArgs>();
            EventHandler<LoggerEventArgs> listener = (sender, e) => heard.Add(e);
            LoggerBase<Logger>.Listeners += listener;
            try
            {
                LoggerBase<Logger>.TraceError("disk {0} failed", 3);
            }
            finally
            {
                LoggerBase<Logger>.Listeners -= listener;
            }

            var line = Assert.Single(heard);
            Assert.Equal(TraceLevel.Error, line.Level);
            // EndsWith allows for any prefix the logger puts before the formatted message.
            Assert.EndsWith("disk 3 failed", line.Message);
        }
    }
}
