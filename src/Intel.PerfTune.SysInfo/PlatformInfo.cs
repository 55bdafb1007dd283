/*
 * Builds the component list once, in the constructor, from the componentList of the metadata's
 * system information section. AddComponent turns each element into either one component backed by
 * a static Func<string> property or one component per WMI class instance, optionally wrapped in a
 * reformatter. A failing element is logged and skipped; a failure reading the section is logged
 * and leaves the list empty or partial.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Permissions;
using System.Xml.Linq;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.Metadata;
using Intel.PerfTune.RemotingBoundary2;
using Intel.Utilities;

namespace Intel.PerfTune.SysInfo
{
	/// <summary>
	/// The system information components (processor, BIOS, board, memory ...) that the metadata's
	/// componentList names, each with its value from an internal lookup or a WMI property.
	/// </summary>
	public class PlatformInfo : MarshalByRefObject, IPlatformInfo
	{
		/// <summary>
		/// Filled only by AddComponent during construction; Components hands out this list itself.
		/// </summary>
		List<IComponentInfo> components = new List<IComponentInfo>();

		public PlatformInfo()
		{
			try
			{
				var mm = IoC.Resolve<IMetadataManager>();
				var ns = mm.DefaultNamespace;
				var compList = mm.GetMetadataSection(ns + MetadataNames.ELEM_SYSINFO).Elements(ns + MetadataNames.ELEM_COMPLIST);
				foreach (XElement comp in compList.Elements(ns + MetadataNames.ELEM_COMP))
				{
					// Per-element try, so a missing attribute, an unknown type or a bad property
					// name drops only this component.
					try
					{
						AddComponent(mm, comp);
					}
					catch (Exception e)
					{
						Logger.TraceError("Could not add system information component {0}: {1}", (string)comp.Attribute(MetadataNames.ATTR_ID), LogTools.ExceptionDump(e));
					}
				}
			}
			catch (Exception e)
			{
				Logger.TraceError("Error reading the system information components: {0}", LogTools.ExceptionDump(e));
			}
			Logger.Trace("{0} system information components added.", components.Count);
		}

		public IList<IComponentInfo> Components
		{
			get { return components; }
		}

		void AddComponent(IMetadataManager mm, XElement comp)
		{
			var ns = mm.DefaultNamespace;
			string name = comp.Attribute(MetadataNames.ATTR_ID).Value;
			ICategory category = mm.GetMetadataCategory(comp.Attribute(MetadataNames.ATTR_CATPATH).Value);
			XElement lookup = comp.Element(ns + MetadataNames.ELEM_LOOKUP);
			// Duplicate item names make ToDictionary throw, and a missing name attribute throws
			// too; either drops the whole component.
			var props = lookup.Elements(ns + MetadataNames.ELEM_ITEM)
				.ToDictionary(i => i.Attribute(MetadataNames.ATTR_NAME).Value, i => i.Value.Trim());

			IReformatter reformatter = null;
			string reformatterName;
			if (props.TryGetValue(MetadataNames.PROP_REFORMATTER, out reformatterName))
			{
				// Reformatter types are looked up by name in the Reformat child namespace;
				// throwOnError makes an unknown name throw instead of yielding null.
				reformatter = (IReformatter)Activator.CreateInstance(Type.GetType(typeof(PlatformInfo).Namespace + ".Reformat." + reformatterName, true));
			}

			switch (lookup.Attribute(MetadataNames.ATTR_TYPE).Value)
			{
				case MetadataNames.LOOKUP_INTERNAL:
					// e.g. Class "ProcInfoLookup", Property "BrandStringFunc"
					Type lookupClass = Type.GetType(typeof(PlatformInfo).Namespace + "." + props[MetadataNames.PROP_CLASS], true);
					// The property must be public, static and of type Func<string>; a missing one
					// gives null and a NullReferenceException, another type an
					// InvalidCastException.
					var func = (Func<string>)lookupClass.GetProperty(props[MetadataNames.PROP_PROP], BindingFlags.Static | BindingFlags.Public).GetValue(null, null);
					components.Add(new ComponentInfo(name, Reformatted(new FuncValue(func), reformatter), mm.ReadXmlMetadata(comp.Element(ns + MetadataNames.ELEM_METADATA)), category));
					break;

				case MetadataNames.LOOKUP_WMI:
					// one component a class instance, told apart by the "Instance" metadata
					string propName = props[MetadataNames.PROP_PROP];
					ManagementClass mc = new ManagementClass(props[MetadataNames.PROP_CLASS]);
					WmiDisplayValue disp = new WmiDisplayValue(mc.Properties[propName]);
					int instance = 0;
					foreach (ManagementObject mo in mc.GetInstances())
					{
						var metadata = mm.ReadXmlMetadata(comp.Element(ns + MetadataNames.ELEM_METADATA));
						// Instances are numbered 0, 1, 2 in enumeration order; e.g. two memory
						// modules give two components with Instance 0 and 1.
						metadata[MetadataNames.PROP_INSTANCE] = instance.ToString(CultureInfo.InvariantCulture);
						components.Add(new ComponentInfo(name, Reformatted(new WmiValue(disp, mo, propName), reformatter), metadata, category));
						instance++;
					}
					break;

				default:
					Logger.TraceError("Unknown lookup type for system information component {0}.", name);
					break;
			}
		}

		static IComponentData Reformatted(IComponentData value, IReformatter reformatter)
		{
			return reformatter == null ? value : new ReformattedValue(value, reformatter);
		}

		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
		public override object InitializeLifetimeService()
		{
			// A null lease keeps this remoted object alive for the life of the process instead of
			// expiring after the default lease time.
			return null;
		}
	}
}
