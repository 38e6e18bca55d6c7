using System;

namespace Storm
{
  /// <summary>
  /// Special expression that indicates the latest value of a task should be used.
  /// </summary>
  public sealed class LatestExpression : ValueExpression, IEquatable<ValueExpression>
  {
    /// <summary>
    /// Gets the single instance of this class.
    /// </summary>
    public static LatestExpression Instance { get; } = new LatestExpression();

    /// <inheritdoc/>
    public bool Equals(ValueExpression? other)
    {
      return ReferenceEquals(this, other) || other is LatestExpression;
    }

    /// <inheritdoc/>
    public override bool Equals(object obj)
    {
      return ReferenceEquals(this, obj) || obj is LatestExpression;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
      return 0;
    }

    /// <inheritdoc/>
    public override string ToString()
    {
      return "Latest";
    }
  }
}
