namespace Storm
{
    /// <summary>
    /// Turns the text of a data table key into the key's value.
    /// </summary>
    public delegate object DataTableKeyDeserializer(string key);
}
