using System;
using System.Threading;
using Intel.Utilities;
using Intel.UnsafeUtilities;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualBasic.Devices;

namespace Intel.MemoryStressTestLogic
{
	#region Public Types

	/// <summary>
	/// A simple auto-tuning negative memory stress test.
	/// </summary>
	/// <remarks>
	/// Instances of this class are expected to be used in the following sequence:
	///  1.  *Constructed*.
	///  2.  *Initialized*.
	///  3.  *Cleaned-Up*.
	/// Initialization (Init) may be performed more than once on an instance, as
	/// long as the instance is not running, and has been Cleaned-Up.  Cleanup releases
	/// memory, and should be performed after a test run and before initialization of
	/// the next test run.  Running a test more than once is specifically allowed, since
	/// errors are likely to be hardware peculiarities requiring multiple runs to show up.
	/// </remarks>
	public sealed class MemoryStressTest
	{
		public delegate bool DelegateIsStopRequested(object user_object);

		/// <summary>
		/// buffer_size must be a positive multiple of 4096, because the staggered copy and compare
		/// walk whole 4096-byte lines. For example, 1 MiB is 256 lines.
		/// </summary>
		public MemoryStressTest(
			int buffer_size,
			TimeSpan total_test_time,
			DelegateIsStopRequested is_stop_requested_method,
			object user_obj
			)
		{
			if (buffer_size <= 0)
				throw new ArgumentOutOfRangeException("buffer_size", "Must be positive.");
			if (buffer_size % SYSTEM_CACHE_LINE_SIZE != 0)
				throw new ArgumentOutOfRangeException("buffer_size", "Must be divisible by "+SYSTEM_CACHE_LINE_SIZE+".");
			if (is_stop_requested_method == null)
				throw new ArgumentNullException("is_stop_requested_method");

			m_BufferSize = buffer_size;
			m_TotalRequiredTime = total_test_time;
			m_IsStopRequested = is_stop_requested_method;
			m_IsStopRequestedUserObj = user_obj;
		}

		/// <summary>
		/// Allocates blocks until the free-memory estimate drops below one buffer plus the
		/// 8,000,000-byte margin. Returns true only with at least 8 blocks per CPU, so 4 CPUs need
		/// 32.
		/// </summary>
		public bool InitReset() 
		{
			//reset private members
			m_RCI = 0;
			//get the number of cpu's on the system
			m_NumCpus = CpuInfo.GetNumCpus();
			// Every pattern is buffer-sized, so one copy fills a whole block.
			m_PatternRandom = new byte[m_BufferSize];
			m_PatternZero = new byte[m_BufferSize];
			m_PatternAA = new byte[m_BufferSize];
			m_Pattern55 = new byte[m_BufferSize];
			for (int i = 0 ; i < m_BufferSize ; i++)
			{
				m_PatternZero[i] = 0X00;
				m_PatternAA[i] = 0xAA;
				m_Pattern55[i] = 0x55;
			}
			Random random = new Random();
			random.NextBytes(m_PatternRandom);
			m_Copying = new List<int>(4 * m_NumCpus);
			m_Copied = new List<int>(4 * m_NumCpus);
			m_Comparing = new List<int>(4 * m_NumCpus);
			m_Blocks = new List<_BlockStats>();
			ComputerInfo cinfo = new ComputerInfo();

			long freemem = long.MaxValue;
			// AvailablePhysicalMemory is a ulong. Clamping it first keeps the cast to long from
			// going negative.
			if (cinfo.AvailablePhysicalMemory < (ulong)freemem)
				freemem = (long)cinfo.AvailablePhysicalMemory;

			bool mem_alloc_fail = false;
			// A failed allocation is caught and ends the loop. The blocks allocated so far are
			// kept.
			while(freemem > m_BufferSize + _SAFTEY_MEM_ALLOC_MARGIN && ! mem_alloc_fail)
			{
				try
				{
					_BlockStats bs = new _BlockStats(m_BufferSize);
					m_Blocks.Add(bs);
					freemem -= m_BufferSize;
				}
				catch
				{
					mem_alloc_fail = true;
				}
			}
			return (m_Blocks.Count >= m_NumCpus*_THREADS_PER_CPU);
		}
		
		public void Start()
		{
			// The test time is measured from here, not from InitReset.
			m_TimeStarted = DateTime.Now;
			m_ThreadContexts = new _ThreadContext[m_NumCpus];
			//start worker threads
			for (int i = 0 ; i < m_NumCpus ; i++)
			{
				m_ThreadContexts[i] = new _ThreadContext();
				m_ThreadContexts[i].MRE = new ManualResetEvent(false);
				// One self-requeuing chain per CPU, so at most m_NumCpus work items run at once.
				ThreadPool.QueueUserWorkItem(new WaitCallback(_StartWorkerThread),m_ThreadContexts[i]);
			}

			//handle the resulting thread sets
			for (int i = 0 ; i < m_NumCpus ; i++)
			{
				// Blocks until every chain has set its event.
				m_ThreadContexts[i].MRE.WaitOne();
			}
		}

		/// <summary>
		/// Call this method after the instance has finished running – even if it was initialized but Start() was not called.
		/// </summary>
		[SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId="System.GC.Collect")]
		public void Deallocate()
		{
			//release memory ASAP
			m_Pattern55 = null;
			m_PatternAA = null;
			m_PatternRandom = null;
			m_PatternZero = null;
			// Dropping the blocks frees the bulk of the memory before the collection. InitReset
			// must run again before the next Start, since the lists are now null.
			m_Blocks = null;
			m_Copying = null;
			m_Copied = null;
			m_Comparing = null;
			//only multiple threads run at a time, so run collect
			GC.Collect();
		}
		#endregion Public Types /////////////////////////////////////////////////////////////////////////////////////

		#region Public members ////////////////////////////////////////////////////////

		/// <summary>
		/// A chain stops once any error is counted, but comparisons already running can still add
		/// theirs.
		/// </summary>
		public long ErrorsFound
		{
			get { return m_ErrorsFound; }
		}

		#endregion

		#region Private Implementation

		#region Private Types

		private class _BlockStats
		{
			public byte[] Data;

			public _BlockStats(int size)
			{
				this.Data = new byte[size];
			}
		}

		private class _ThreadContext
		{
			public ManualResetEvent MRE;

		}
		#endregion Private Types ////////////////////////////////////////////////////////////////////////////////////
		#region Private members ////////////////////////////////////////////////////////

		private const int SYSTEM_CACHE_LINE_SIZE = 4096;
		private const long _SAFTEY_MEM_ALLOC_MARGIN = 8000000;
		private const int _THREADS_PER_CPU = 8;

		private DelegateIsStopRequested m_IsStopRequested;
		private object m_IsStopRequestedUserObj;
		private DateTime m_TimeStarted;
		private int m_BufferSize;
		private TimeSpan m_TotalRequiredTime;
		private byte[] m_PatternRandom;
		private byte[] m_PatternZero;
		private byte[] m_PatternAA;
		private byte[] m_Pattern55;
		private _ThreadContext[] m_ThreadContexts;
		private long m_ErrorsFound;
		private List<_BlockStats> m_Blocks;
		private int m_NumCpus;
		private List<int> m_Copying;
		private List<int> m_Copied;
		private List<int> m_Comparing;
		private long m_RCI;

		object m_Lock = new Object();

		#endregion members//////////////////////////////////////////////////////////////////////////////////////

		private void _StartWorkerThread(object obj_tc)
		{
			_ThreadContext tc = (_ThreadContext)obj_tc;
			Random rand = new Random();
			int bl_idx;
			bool dir_copy = false;
			bool compare_result = true;
			lock (m_Lock)
			{
				// Copies continue while at most NumCpus*7 blocks wait. After that the oldest
				// copied block is compared, first in first out. With 4 CPUs, comparing starts once
				// 29 blocks wait.
				if (m_Copied.Count <= m_NumCpus * (_THREADS_PER_CPU-1))
				{
					//start copying next pattern
					dir_copy = true;
					// Retries until it finds a block in none of the three lists, so there must be
					// more blocks than those held.
					do
						bl_idx = rand.Next(0, m_Blocks.Count);
					while(m_Copying.Contains(bl_idx) || m_Copied.Contains(bl_idx) || m_Comparing.Contains(bl_idx));

					m_Copying.Add(bl_idx);
				}
				else
				{
					//start comparing.
					bl_idx = m_Copied[0];
					m_Comparing.Add(bl_idx);
					m_Copied.RemoveAt(0);
					dir_copy = false;
				}
			}
			//enter loop
			if (dir_copy)
			{
				byte[] copyBy = null;
				// The pattern depends only on the block index (0 gives 0x55, 1 gives 0xAA, 2 gives
				// random). The compare branch uses the same rule, so a block is checked against
				// what it received.
				switch(bl_idx%3)
				{
					case 0:
						copyBy = m_Pattern55;
						break;
					case 1:
						copyBy = m_PatternAA;
						break;
					case 2:
						copyBy = m_PatternRandom;
						break;
				}
				// Copy and compare each draw from the shared counter. A block copied sequentially
				// may therefore be compared staggered, or the other way round.
				long rci = Interlocked.Increment(ref m_RCI) % 2;
				switch(rci)
				{
					case 0: //preform completely sequential copies.
						_CopyByteArrays(copyBy, m_Blocks[bl_idx].Data);
						break;
					case 1: //preform staggered order copies.
						_CopyByteArraysStaggeredOrder(copyBy, m_Blocks[bl_idx].Data);
						break;
				}
			}
			else
			{
				byte[] comBy = null;
				switch(bl_idx%3)
				{
					case 0:
						comBy = m_Pattern55;
						break;
					case 1:
						comBy = m_PatternAA;
						break;
					case 2:
						comBy = m_PatternRandom;
						break;
				}
				long rci = Interlocked.Increment(ref m_RCI) % 2;
				switch(rci)
				{
					case 0: 
						compare_result = UnsafeUtilities.UnsafeUtilities.CompareByteArray(comBy, m_Blocks[bl_idx].Data);
						break;
					case 1: 
						compare_result = _CompareByteArraysStaggeredOrder(comBy, m_Blocks[bl_idx].Data);
						break;
				}
				// always write all zeros to array for consistency of result.
				_CopyByteArrays(m_PatternZero, m_Blocks[bl_idx].Data);
			}
			lock (m_Lock)
			{
				if (dir_copy)
				{
					m_Copied.Add(bl_idx);
					m_Copying.Remove(bl_idx);
				}
				else
				{
					if (!compare_result)
					{
						++m_ErrorsFound;
					}
					m_Comparing.Remove(bl_idx);
				}
				
				// Ends this chain when the caller asks, when any error exists, or when time is up.
				// Otherwise it requeues with the same context.
				if (m_IsStopRequested(m_IsStopRequestedUserObj) || 
					Interlocked.Read(ref m_ErrorsFound) != 0 ||
					(DateTime.Now - m_TimeStarted) >= m_TotalRequiredTime)
				{
					tc.MRE.Set();
				}
				else
				{
					ThreadPool.QueueUserWorkItem(new WaitCallback(_StartWorkerThread),tc);
				}
			}
		}

		private void _CopyByteArrays(byte[] source,byte[] dest)
		{
			Buffer.BlockCopy(source,0,dest,0,source.Length);
		}
		
		/// <summary>
		/// Copies one dword from every line before moving to the next offset. For 8192 bytes the
		/// order is 0, 4096, 4, 4100 and so on.
		/// </summary>
		private void _CopyByteArraysStaggeredOrder(byte[] source, byte[] dest)
		{
			int cache_size = SYSTEM_CACHE_LINE_SIZE;
			int byte_size = 4; //one dword
			// Bytes past the last full line are never touched, which the constructor's size check
			// prevents.
			int num_blocks = source.Length / cache_size;
			for (int i = 0 ; i < cache_size ; i+=byte_size)
			{
				for (int j = 0 ; j < num_blocks ; j++)
				{
					int idx = j * cache_size + i;
					Buffer.BlockCopy(source,idx,dest,idx,byte_size);
				}
			}
		}
		
		/// <summary>
		/// Byte by byte in the same staggered order. Returns false at the first mismatch.
		/// </summary>
		private bool _CompareByteArraysStaggeredOrder(byte[] source, byte[] dest)
		{
			int cache_size = SYSTEM_CACHE_LINE_SIZE;
			int num_blocks = source.Length / cache_size;
			for (int i = 0 ; i < cache_size ; i++)
			{
				for (int j = 0 ; j < num_blocks ; j++)
				{
					int idx = j * cache_size + i;
					if (source[idx] != dest[idx])
					{
						return false;
					}
				}
			}
			return true;
		}
		
		#endregion
	}
}
