using System;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
	public partial class CustomFieldsStorage
	{
		/// <summary>
		/// Adds a row: each field of the storage takes its value from where <paramref name="fields"/> places it in
		/// <paramref name="value"/>; a field that the collection does not hold stays empty.
		/// </summary>
		internal void Add (DateTime dateTime, FieldValues value, FieldsCollection fields)
		{
			_times.Add (dateTime);
			for (var i = 0; i < _fields.Count; i++)
			{
				var found = fields.TryGetValue (_fields [i].Name, out var info);
				_storage.Add (i, found ? value.GetSlow (info.Index, info.Type) : null);
			}
		}
	}
}
