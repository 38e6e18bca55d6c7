namespace Storm.Layout.ExcelFormulas
{
    /// <summary>
    /// Parameters of spreadsheet formulas.
    /// </summary>
    public static class Formula
    {
        /// <summary>
        /// A text parameter: the quoted string, or an empty argument for null.
        /// </summary>
        public sealed class StringParameter : WithValue
        {
            private readonly string _value;

            public StringParameter(string value)
            {
                _value = value;
            }

            public string Value => new StringValue(_value).Value;
        }
    }
}
