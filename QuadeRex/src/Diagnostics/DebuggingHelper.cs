using System.Reflection;
using System.Text;

namespace QuadeRex.Diagnostics;

/// <summary>
/// Helpers for debugging the C# application.
/// </summary>
public static class DebuggingHelper
{
    /// <summary>
    /// Converts the specified object to a structural string, where the name and value of all public non-indexed properties and fields are printed.  
    /// </summary>
    /// <param name="t">The object to be printed.</param>
    /// <param name="separator">The separator to be printed between the name-value pairs.</param>
    /// <returns>The object as a structural string.</returns>
    public static string ToStructuralString(this object t, string separator = ", ")
    {
        if (t == null) return "null";
        if (t is string)
            return t.ToString();

        var stringBuilder = new StringBuilder();
        stringBuilder.Append("{ ");
        PropertyInfo[] properties = t.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
        foreach (var prop in properties)
        {
            if (prop.Name == "Item")
                continue;
            if (stringBuilder.Length != 2)
                stringBuilder.Append(separator);
            stringBuilder.Append(prop.Name);
            stringBuilder.Append(" = ");
            var propVal = prop?.GetGetMethod()?.Invoke(t, null);
            if (propVal == null)
                stringBuilder.Append("null");
            else
                stringBuilder.Append(propVal.ToString());
        }

        FieldInfo[] fields = t.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
        foreach (var field in fields)
        {
            if (stringBuilder.Length != 2)
                stringBuilder.Append(separator);
            stringBuilder.Append(field.Name);
            stringBuilder.Append(" = ");
            var fieldVal = field.GetValue(t);
            if (fieldVal == null)
                stringBuilder.Append("null");
            else
                stringBuilder.Append(fieldVal.ToString());
        }
        stringBuilder.Append(" }");
        return stringBuilder.ToString();
    }
}
