/*
 * Pairs a FidGroup name with the array of default field names given at construction.
 */
using System.Collections.Generic;

namespace Storm.Ui;

internal class FieldSetDefaultFields
{
	public FieldSetDefaultFields(string fidGroup, string[] fields)
	{
		FidGroup = fidGroup;
		Fields = fields;
	}

	public IEnumerable<string> Fields { get; }
	public string FidGroup { get; }
}
