/*
 * Unit code with an optional conversion factor, serialized by Newtonsoft.Json under the names Code
 * and ConversionFactor.
 */
using Newtonsoft.Json;

namespace Storm.Ui;

internal class UnitInfo
{
	public UnitInfo(string unitCode, double? conversionFactor)
	{
		UnitCode = unitCode;
		ConversionFactor = conversionFactor;
	}

	[JsonProperty("Code")] public string UnitCode { get; }

	[JsonProperty("ConversionFactor")] public double? ConversionFactor { get; set; }
}
