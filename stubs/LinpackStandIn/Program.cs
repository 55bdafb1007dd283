// Stand-in for the Intel Optimized LINPACK Benchmark (linpack_xeon64.exe), the processor load program that the
// server's CPU stress test (TestLinPac, "CpuStressTest") runs beside the server. Like LINPACK it solves dense
// random systems A x = b by LU factorisation with partial pivoting, on every logical processor, and checks each
// solution's scaled residual ||A x - b|| / (n ||A|| ||x|| eps); it repeats until the time asked is up.
// Usage: Linpack <seconds>. Prints one result line per thread (PASSED/FAILED, solves, largest residual).
// Exit code: 0 = every residual check passed, 1 = a check failed, 2 = bad arguments.
using System;
using System.Threading;

namespace LinpackStandIn
{
    internal static class Program
    {
        private const int Size = 400;
        private const double ResidualLimit = 16.0;

        private static int Main(string[] args)
        {
            uint seconds;
            if (args.Length < 1 || !uint.TryParse(args[0], out seconds))
            {
                Console.Error.WriteLine("Usage: Linpack <seconds>");
                return 2;
            }

            DateTime end = DateTime.UtcNow + TimeSpan.FromSeconds(seconds);
            int failures = 0;
            var threads = new Thread[Environment.ProcessorCount];
            for (int t = 0; t < threads.Length; t++)
            {
                int seed = t + 1;
                threads[t] = new Thread(() =>
                {
                    var random = new Random(seed);
                    var a = new double[Size, Size];
                    var lu = new double[Size, Size];
                    var b = new double[Size];
                    var x = new double[Size];
                    int solves = 0;
                    double largest = 0;
                    bool passed = true;
                    do
                    {
                        double residual = Solve(random, a, lu, b, x);
                        largest = Math.Max(largest, residual);
                        passed = residual < ResidualLimit;
                        solves++;
                    }
                    while (passed && DateTime.UtcNow < end);

                    if (!passed)
                    {
                        Interlocked.Increment(ref failures);
                    }
                    Console.WriteLine("Thread {0}: {1} solves of size {2}, largest residual {3:F3}: {4}",
                                      seed, solves, Size, largest, passed ? "PASSED" : "FAILED");
                });
                threads[t].Start();
            }

            foreach (Thread thread in threads)
            {
                thread.Join();
            }
            return failures == 0 ? 0 : 1;
        }

        /// <summary>Solves one random system and returns the scaled residual of its solution.</summary>
        private static double Solve(Random random, double[,] a, double[,] lu, double[] b, double[] x)
        {
            int n = Size;
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    a[i, j] = lu[i, j] = random.NextDouble() - 0.5;
                }
                b[i] = x[i] = random.NextDouble() - 0.5;
            }

            // LU factorisation with partial pivoting, applied to x (= b) as it goes; then back substitution
            for (int k = 0; k < n; k++)
            {
                int pivot = k;
                for (int i = k + 1; i < n; i++)
                {
                    if (Math.Abs(lu[i, k]) > Math.Abs(lu[pivot, k]))
                    {
                        pivot = i;
                    }
                }
                if (pivot != k)
                {
                    for (int j = 0; j < n; j++)
                    {
                        double swap = lu[k, j];
                        lu[k, j] = lu[pivot, j];
                        lu[pivot, j] = swap;
                    }
                    double swapB = x[k];
                    x[k] = x[pivot];
                    x[pivot] = swapB;
                }
                for (int i = k + 1; i < n; i++)
                {
                    double factor = lu[i, k] / lu[k, k];
                    for (int j = k + 1; j < n; j++)
                    {
                        lu[i, j] -= factor * lu[k, j];
                    }
                    x[i] -= factor * x[k];
                }
            }
            for (int i = n - 1; i >= 0; i--)
            {
                double sum = x[i];
                for (int j = i + 1; j < n; j++)
                {
                    sum -= lu[i, j] * x[j];
                }
                x[i] = sum / lu[i, i];
            }

            // scaled residual, infinity norms
            double residual = 0, normA = 0, normX = 0;
            for (int i = 0; i < n; i++)
            {
                double r = -b[i], row = 0;
                for (int j = 0; j < n; j++)
                {
                    r += a[i, j] * x[j];
                    row += Math.Abs(a[i, j]);
                }
                residual = Math.Max(residual, Math.Abs(r));
                normA = Math.Max(normA, row);
                normX = Math.Max(normX, Math.Abs(x[i]));
            }
            return residual / (n * normA * normX * 2.220446049250313e-16);
        }
    }
}
