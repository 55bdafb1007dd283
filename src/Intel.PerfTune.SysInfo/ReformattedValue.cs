/*
 * Wraps another IComponentData and passes its trimmed Display text through an IReformatter on each
 * read.
 */
using System;
using System.Security.Permissions;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.SysInfo
{
	class ReformattedValue : MarshalByRefObject, IComponentData
	{
		public IComponentData Original { get; private set; }
		public IReformatter Reformatter { get; private set; }

		public ReformattedValue(IComponentData original, IReformatter reformatter)
		{
			Original = original;
			Reformatter = reformatter;
		}

		string IComponentData.Display
		{
			get
			{
				string value = String.Empty;
				try
				{
					value = this.Original.Display;
					// Null and whitespace-only values skip the reformatter: null stays null and
					// blank text becomes empty.
					if (value != null)
					{
						value = value.Trim();
						if (value.Length > 0)
						{
							value = Reformatter.Reformat(value);
						}
					}
				}
				catch(Exception exception)
				{
					// Any exception is logged as fatal and swallowed; the returned value is
					// whatever was assigned last, e.g. the trimmed raw text if Reformat threw.
					Logger.TraceFatal("ReformattedValue.Display Exception: {0}", LogTools.ExceptionDump(exception));
				}
				return value;
			}
		}

		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
