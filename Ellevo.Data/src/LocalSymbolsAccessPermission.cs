/*
 * Pairs a non-empty entity string with combinable Read and Modify flags, so Read | Modify grants
 * both. The one-argument constructor starts with no permissions.
 */
using System;

namespace Ellevo.Data
{
	public class LocalSymbolsAccessPermission
	{
		[Flags]
		public enum AccessPermission
		{
			NotSet = 0,
			Read = 1,
			Modify = 2,
			// Names callers give to the members above, and members of their own.
			None = NotSet,
			NoAccess = NotSet,
			ReadAccess = Read,
			Write = Modify,
			WriteAccess = Modify,
			EditingAllowed = Modify
		}

		public readonly string Entity;
		public readonly AccessPermission Permissions;

		public LocalSymbolsAccessPermission(string entity)
			: this(entity, AccessPermission.NotSet)
		{
		}

		public LocalSymbolsAccessPermission(string entity, AccessPermission permission)
		{
			// Null raises ArgumentNullException and an empty string raises ArgumentException, so
			// the caller can tell which case failed.
			if (string.IsNullOrEmpty(entity))
			{
				throw entity == null
					? new ArgumentNullException("entity", "entity must be a valid group identifier")
					: new ArgumentException("entity must be a valid group identifier", "entity");
			}
			Entity = entity;
			Permissions = permission;
		}
	}
}
