/*
 * Runs a native graphics load chosen by command-line arguments: it initializes the library, sets
 * full target power and starts the load, then stops it after a given number of seconds or keeps
 * the process alive.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace GraphicsStressTest
{
	class Program
	{
		[DllImport("GfxThermLdDll.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern uint GfxTlDll_Initialize();
		
		[DllImport("GfxThermLdDll.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern uint GfxTlDll_SetTargetPower(float fTarPowerPercent);
		
		[DllImport("GfxThermLdDll.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern uint GfxTlDll_StartLoad();
		
		[DllImport("GfxThermLdDll.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern uint GfxTlDll_StopLoad();

		[DllImport("GfxThermLdDll.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern uint GfxTlDll_Visibility([MarshalAs(UnmanagedType.Bool)] bool bIsInvisible);

		static void Main(string[] args)
		{
			if (args != null && args.Length > 0)
			{
				switch (args[0])
				{
					case "time":
						// args[1] is whole seconds; a missing or non-numeric value throws here,
						// before any load starts.
						int sleep = Convert.ToInt32(args[1]);
						LaunchGraphicsTest();

						// Zero or negative durations skip the wait, so the load stops right after
						// starting; "time 30" waits 30000 ms.
						if (sleep > 0)
						{
							Thread.Sleep(sleep * 1000);
						}

						StopGraphicsTest();

						break;

					case "infinite":
						LaunchGraphicsTest();
						// Nothing here stops the load; it runs until the process ends.
						Thread.Sleep(Timeout.Infinite);
						break;
				}
			}
		}

		static void LaunchGraphicsTest()
		{
			GfxTlDll_Initialize();
			GfxTlDll_Visibility(false);
			GfxTlDll_SetTargetPower(100);
			GfxTlDll_StartLoad();
		}

		static void StopGraphicsTest()
		{
			GfxTlDll_StopLoad();
		}
	}
}
