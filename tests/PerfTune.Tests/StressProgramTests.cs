using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace PerfTune.Tests
{
    /// <summary>
    /// The two stress programs, run as their users run them: the memory program's Main with its arguments, the
    /// graphics program as a process under Mono.
    /// </summary>
    public class StressProgramTests
    {
        /// <summary>
        /// Main is non-public, so it is found by reflection and run in this process. Its int return
        /// value is the exit code.
        /// </summary>
        private static int RunMemoryProgram(params string[] args)
        {
            // Type.GetType gives null when that assembly cannot be loaded, and then GetMethod
            // fails.
            var main = Type.GetType("PerfTuneStressTest.Program, PerfTuneStressTest")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)main.Invoke(null, new object[] { args });
        }

        [Fact]
        public void Memory_Program_Runs_The_Placeholder_Test_For_Its_Time()
        {
            var watch = Stopwatch.StartNew();
            Assert.Equal(0, RunMemoryProgram("TST", "1"));
            // The 0.9 lower bound allows for timer granularity around the 1 second asked.
            Assert.InRange(watch.Elapsed.TotalSeconds, 0.9, 10);
        }

        [Fact]
        public void Memory_Program_Finds_No_Errors_On_Good_Memory()
        {
            // 1 MiB buffers: Mono maps them lazily, so filling the available memory stays quick
            Assert.Equal(0, RunMemoryProgram("MEM", "2", "1048576"));
        }

        /// <summary>
        /// An empty params array means no arguments at all. The cases expect -2 for a missing
        /// argument, -3 for a test the program does not run, and -1 for a time that is not a
        /// number.
        /// </summary>
        [Theory]
        [InlineData(-2)]
        [InlineData(-2, "TST")]
        [InlineData(-2, "MEM", "5")]
        [InlineData(-3, "CPU", "5")]
        [InlineData(-1, "TST", "five")]
        public void Memory_Program_Returns_Its_Error_Codes(int expected, params string[] args)
        {
            Assert.Equal(expected, RunMemoryProgram(args));
        }

        [Fact]
        public void Graphics_Program_Loads_The_Processor_For_The_Time_Asked()
        {
            string exe = Path.Combine(Path.GetDirectoryName(typeof(StressProgramTests).Assembly.Location), "GraphicsStressTest.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" time 2") { UseShellExecute = false };
            var watch = Stopwatch.StartNew();
            using (var process = Process.Start(start))
            {
                // Still running 1.5 s into its 2 s run.
                Assert.False(process.WaitForExit(1500));
                // utime + stime, in clock ticks of 1/100 s (Mono does not read another process's times)
                string[] stat = File.ReadAllText("/proc/" + process.Id + "/stat").Split(')')[1].Split(' ');
                // More than 70 ticks is 0.7 s of processor time within the first 1.5 s.
                Assert.True(long.Parse(stat[12]) + long.Parse(stat[13]) > 70, "the load burns processor time");
                Assert.True(process.WaitForExit(30000));
                Assert.Equal(0, process.ExitCode);
                Assert.InRange(watch.Elapsed.TotalSeconds, 1.9, 30);
            }
        }
    }
}
