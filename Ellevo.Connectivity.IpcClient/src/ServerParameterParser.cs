namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Turns the raw text of a server parameter into its value.
    /// </summary>
    public delegate T ServerParameterParser<T>(string raw);
}
