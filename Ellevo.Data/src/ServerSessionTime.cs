/*
 * A server-defined session time whose name, id and filters are fixed at construction; IsReadOnly
 * is always true. The filter list is stored by reference, not copied.
 */
using System;
using System.Collections.Generic;

namespace Ellevo.Data
{
	public class ServerSessionTime : SessionTime
	{
		public ServerSessionTime(string name, List<SessionFilter> filters, Guid id)
		{
			_id = id;
			_name = name;
			_filters = filters;
		}

		public Guid Id => _id;
		public string Name => _name;
		public bool IsReadOnly => true;
		public List<SessionFilter> Filters => _filters;

		private readonly Guid _id;
		private readonly string _name;
		private readonly List<SessionFilter> _filters;
	}
}
