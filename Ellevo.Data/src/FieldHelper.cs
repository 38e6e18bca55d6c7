/*
 * Null-tolerant Field equality, where two nulls count as equal, plus a check for a role within a
 * role group.
 */
namespace Ellevo.Data
{
	public static class FieldHelper
	{
		public static bool Equals(Field? x, Field? y) => x?.Equals(y) ?? ReferenceEquals(y, null);
		/// <summary>
		/// Both the role and the role group must match; a null roleGroup matches only a field whose
		/// RoleGroup is null.
		/// </summary>
		public static bool IsInRole(this Field field, string? roleGroup, FieldRole role) => role == field.Role && string.Equals(roleGroup, field.RoleGroup);
	}
}
