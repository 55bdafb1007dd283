/*
 * Exposes one property of a WMI object as IComponentData, formatting it through a WmiDisplayValue.
 * The property is read from the management object on each Display access, then passed to the
 * formatter.
 */
using System;
using System.Management;
using System.Security.Permissions;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.SysInfo
{
	class WmiValue : MarshalByRefObject, IComponentData
	{
		ManagementObject managementObject;
		string propertyName;
		WmiDisplayValue displayValue;

		/// <summary>
		/// Builds the formatter from the class's property definition, which supplies the
		/// qualifiers, while the displayed values come from the instance mo.
		/// </summary>
		public WmiValue(ManagementClass mc, ManagementObject mo, string propName) : this(new WmiDisplayValue(mc.Properties[propName]), mo, propName) {}
		public WmiValue(WmiDisplayValue disp, ManagementObject mo, string propName)
		{
			if(disp == null)
			{
				throw new ArgumentNullException("disp");
			}
			if(mo == null)
			{
				throw new ArgumentNullException("mo");
			}
			if(propName == null)
			{
				throw new ArgumentNullException("propName");
			}

			this.managementObject = mo;
			this.propertyName = propName;
			this.displayValue = disp;
		}

		string IComponentData.Display
		{
			get
			{
				if (displayValue != null)
				{
					// Failures while reading or formatting the property are logged, and Display
					// then returns null.
					try
					{
						PropertyData prop = this.managementObject.Properties[this.propertyName];
						return displayValue.GetDisplayString(prop);
					}
					catch(Exception e)
					{
						Logger.TraceError("Exception Displaying WmiValue: " + LogTools.ExceptionDump(e));
					}
				}
				else
				{
					Logger.TraceError("Invalid Property: " + this.propertyName);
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
