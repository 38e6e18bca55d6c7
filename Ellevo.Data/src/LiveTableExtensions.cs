using System;
using System.Security.Cryptography;
using System.Text;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data
{
	public static class LiveTableExtensions
	{
		/// <summary>
		/// This method returns calculated unique value (HashCode) for specific LiveTable schema.
		/// </summary>
		/// <param name="table">This argument specifies LiveTable object for calculation unique value.</param>
		/// <returns>This method returns calculated unique value (HashCode) for specific LiveTable schema.</returns>
		public static string GetUniqueId(this LiveTable table)
		{
			ExceptionHelpers.ThrowIfNull(table, "table");

			using (SHA256 mySHA256 = SHA256.Create())
			{
				for (int i = 0; i < table.Columns; i++)
				{
					var columnName = table.GetColumnName(i);
					var name = new byte[] { (byte)columnName.Length };
					var bytesName = Encoding.UTF8.GetBytes(columnName);

					mySHA256.TransformBlock(name, 0, name.Length, name, 0);
					mySHA256.TransformBlock(bytesName, 0, bytesName.Length, bytesName, 0);
				}
				mySHA256.TransformFinalBlock(EmptyArray<byte>.Instance, 0, 0);

				var textBuilder = new StringBuilder("x");
				var hashCode = mySHA256.Hash;
				int hashCodeHalfLength = hashCode.Length >> 1;
				for (int i = 0; i < hashCodeHalfLength; i++)
				{
					textBuilder.AppendFormat("{0:x2}", hashCode[i]);
				}

				return textBuilder.ToString();
			}
		}
	}
}
