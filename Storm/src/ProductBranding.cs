namespace Storm;

internal static class ProductBranding
{
    public const string ProductName = "ExcelTools";
    public const string ProductNameAbbreviation = "ET";
    public const string FullProductName = "TorriRix ExcelTools";

    private const string __userAgentPrefix = "ExcelTools";

    /// <summary>
    /// Gets the client user-agent as "ExcelTools/{version}", or "ExcelTools" when no version is given.
    /// </summary>
    public static string GetUserAgent(string productVersion)
    {
        string version = productVersion?.Trim();
        return string.IsNullOrEmpty(version) ? __userAgentPrefix : $"{__userAgentPrefix}/{version}";
    }
}
