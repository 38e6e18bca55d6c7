/*
 * Represents a currency by code and description. Equality and hashing use only the code, compared
 * case-sensitively, so two instances with the same code but different descriptions are equal and
 * hash alike.
 */
#region Using Directives

using System.Text.Json.Serialization;

#endregion

namespace Ellevo.Data;

public class Currency : IWithCode, IWithDescription
{
    private readonly string _code;
    private readonly string _description;

    public Currency(string code, string description)
    {
        _code        = code;
        _description = description;
    }

    #region Implementation of IWithCode

    public string Code => _code;

    #endregion

    #region Implementation of IWithDescription

    public string Description => _description;

    #endregion

    public override bool Equals(object obj) => obj is Currency other && _code == other.Code;

    public override int GetHashCode() => _code.GetHashCode();
}
