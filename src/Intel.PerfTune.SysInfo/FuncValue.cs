/*
 * Adapts a string-returning delegate to IComponentData, calling it on every Display read and
 * yielding null when no delegate was given.
 */
using System;
using System.Security.Permissions;
using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.SysInfo
{
	class FuncValue : MarshalByRefObject, IComponentData
	{
		Func<string> valueFunctor;

		public FuncValue(Func<string> functor)
		{
			valueFunctor = functor;
		}

		string IComponentData.Display
		{
			get
			{
				if (valueFunctor != null)
				{
					return valueFunctor();
				}
				return null;
			}
		}

		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
