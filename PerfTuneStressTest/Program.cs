using System;
using System.Threading;
using Intel.MemoryStressTestLogic;
using Intel.Utilities;
using Intel.PlatformDetection;

namespace PerfTuneStressTest
{
	static class Program
	{
		const int E_SUCCESS = 0;
		const int E_ERROR = -1;
		const int E_NO_TESTS_RAN = -2;
		const int E_TEST_NOT_FOUND = -3;
		const int E_ERROR_DURING_TEST = -4;
		const int E_ERROR_UNSUPPORTED_PLATFORM = -5;

		/// <summary>
		/// Do stress test
		/// </summary>
		private static int DoTestStressTest(uint runTime)
		{
			//This should only be used as a placeholder and for testing program parameters

			DateTime compare_time = System.DateTime.Now + TimeSpan.FromSeconds(runTime);

			// Sleeping a whole second per pass can overrun runTime by up to a second.
			while(System.DateTime.Now <= compare_time)
			{
				System.Threading.Thread.Sleep(1000);
			}
			return E_SUCCESS;
		}

		/// <summary>
		/// Do Memory test
		/// </summary>
		private static int DoMemoryTest(int buffSize, uint runTime)
		{
			MemoryStressTest mst = null;
			int status = E_SUCCESS;

			try
			{
				mst = new MemoryStressTest(buffSize, TimeSpan.FromSeconds(runTime), MstStopRequested, null);

				if (!mst.InitReset())
				{
					status = E_ERROR_DURING_TEST;
				}
				else
				{
					mst.Start();
					// Any nonzero error count maps to E_ERROR_DURING_TEST; the count itself is not
					// returned.
					status = mst.ErrorsFound == 0 ? E_SUCCESS : E_ERROR_DURING_TEST;
				}
			}
			catch
			{
				status = E_ERROR_DURING_TEST;
			}
			finally
			{
				// Null only if the constructor threw; otherwise the buffer is released even when
				// InitReset fails or Start throws.
				if (mst != null)
				{
					mst.Deallocate();
				}
			}

			return status;
		}

		/// <summary>
		/// Is MstStopRequested, returns false.
		/// </summary>
		private static bool MstStopRequested(object ignored)
		{
			// Never asks to stop, so the memory test runs for its full time span.
			return false; 
		}

		/// <summary>
		/// Checks if target platform is supported 
		/// </summary>
		private static bool ValidatePlatform()
		{
			Intel.PlatformDetection.PlatformDetection platformDetect = new Intel.PlatformDetection.PlatformDetection();
			return platformDetect.IsXtuSupported();
		}

		[STAThread]
		private static int Main(string[] args)
		{
            //Parameter to remember if a test was ran, used to make 
            //sure at least one test ran, there are args to process, 
            //and the return code is not (bad?) reset.
			int testStatus = E_NO_TESTS_RAN;
			try 
			{
				uint runTime = 0;
				int buffSize = 0;
				// Checked first, so an unsupported platform returns -5 whatever the arguments.
				if (!ValidatePlatform())
				{
					testStatus = E_ERROR_UNSUPPORTED_PLATFORM;
				}
				else if(args.Length  > 0)
				{
					switch(args[0].ToUpper())
					{
						case "TST":
							// Too few arguments leave the result at E_NO_TESTS_RAN (-2).
							if (args.Length < 2)
								break;
							// Negative or non-numeric input throws here and is reported as E_ERROR
							// by the catch below.
							runTime = Convert.ToUInt32(args[1]); //secs
							testStatus = DoTestStressTest(runTime);
							break;
						case "MEM":
							if (args.Length < 3)
								break;
							runTime = Convert.ToUInt32(args[1]); //secs
							buffSize = Convert.ToInt32(args[2]);
							testStatus = DoMemoryTest(buffSize, runTime);
							break;
						default:
							testStatus = E_TEST_NOT_FOUND;
							break;
					}//switch
				}//end if
			}//try
			catch
			{
				//Either args parse or test loading faliure.
				testStatus = E_ERROR;
			}
			return testStatus;
		}

	}
}
