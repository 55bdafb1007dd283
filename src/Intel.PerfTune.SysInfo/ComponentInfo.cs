/*
 * Holds one system information component: its name, value source, metadata and category, each set
 * only by the constructor and read through the interface.
 */
using System;
using System.Collections.Generic;
using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.SysInfo
{
	[Serializable]
	class ComponentInfo : IComponentInfo
	{
		public ComponentInfo(string name, IComponentData value, IDictionary<string, string> metadata, ICategory category)
		{
			Name = name;
			Value = value;
			Metadata = metadata;
			Category = category;
		}

		public string Name { get; private set; }
		public IComponentData Value { get; private set; }
		public IDictionary<string, string> Metadata { get; private set; }
		public ICategory Category { get; private set; }
	}
}
