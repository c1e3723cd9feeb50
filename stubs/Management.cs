// Stand-in for System.Management (WMI, which is Windows'): answers
// "Select * From Win32_Process Where ParentProcessID=N" from /proc, giving each child's "ProcessID".
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
	public class ManagementObjectSearcher
	{
		private readonly string _query;

		public ManagementObjectSearcher(string query)
		{
			_query = query;
		}

		public List<ManagementObject> Get()
		{
			var parentId = int.Parse(_query.Substring(_query.LastIndexOf('=') + 1));
			var children = new List<ManagementObject>();
			foreach (var dir in Directory.GetDirectories("/proc"))
			{
				if (!int.TryParse(Path.GetFileName(dir), out var processId)) continue;
				try
				{
					// The fields after "(comm)" are: state, parent id, ...
					var stat = File.ReadAllText(Path.Combine(dir, "stat"));
					var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
					if (int.Parse(fields[1]) == parentId)
						children.Add(new ManagementObject(new Dictionary<string, object> { ["ProcessID"] = processId }));
				}
				catch (IOException)
				{
					// The process ended while being read.
				}
			}
			return children;
		}
	}

	public class ManagementObject
	{
		private readonly IDictionary<string, object> _properties;

		public ManagementObject(IDictionary<string, object> properties)
		{
			_properties = properties;
		}

		public object this[string propertyName] => _properties[propertyName];
	}
}
