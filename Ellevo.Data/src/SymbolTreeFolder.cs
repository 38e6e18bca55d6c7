using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuadeRex;

namespace Ellevo.Data
{
  public struct SymbolTreeFolder : IEquatable<SymbolTreeFolder>
  {
    private static readonly StringComparer __segmentComparer = StringComparer.OrdinalIgnoreCase;
    private static readonly char[] __separators = { '\\' };
    private readonly string[] _segments;
    public const char DefaultPathSeparator = '\\';

    public SymbolTreeFolder(string[] path)
    {
      _segments = path;
    }

    public SymbolTreeFolder(string path)
    {
      _segments = new string[0];

      if (!string.IsNullOrEmpty(path))
      {
        // if String starts with slash, remove it
        var p = __separators.Contains(path[0]) ? path.Substring(1) : path;

        var a = p.Split(__separators);
        var b = new List<string>(a.Length);
        foreach (var part in a)
        {
          var p2 = part.Trim();
          b.Add(p2);
        }

        if (b.Count > 0)
          _segments = b.ToArray();
      }
    }

    #region Public members

    /// <summary>
    /// Folder segments that are NOT included in the namespace
    /// </summary>
    public IEnumerable<string> Segments => _segments;

    /// <remarks>
    /// It is suggested that serialization instead be done with the <see cref="Segments"/> array.
    /// </remarks>
    // ReSharper disable once MemberCanBePrivate.Global
    public string Path => GetPath(false);

    /// <remarks>
    /// <see cref="Segments"/> are separated by the <see cref="DefaultPathSeparator"/> character and prefixed with a
    /// <see cref="DefaultPathSeparator"/> (to indicate the root) if <paramref name="includeRootElement"/> is set.
    /// This function uses a <see cref="StringBuilder"/> to construct the Path string.
    /// Should only be used for display reasons.
    /// </remarks>
    public string GetPath(bool includeRootElement, char? separatorChar = null)
    {
      if (_segments.Length <= 0)
        return string.Empty;

      var ret = new StringBuilder();
      var separator = separatorChar ?? DefaultPathSeparator;
      if (includeRootElement)
        ret.Append(_segments[0]).Append(separator);
      for (var i = 1; i < _segments.Length; i++)
        ret.Append(_segments[i]).Append(separator);

      return ret.ToString();
    }

    /// <inheritdoc cref="IEquatable{T}.Equals(T)"/>
    public bool Equals(SymbolTreeFolder other)
    {
      return Equals(this, other);
    }

    public static bool Equals(SymbolTreeFolder x, SymbolTreeFolder y)
    {
      var xs = x._segments;
      var ys = y._segments;
      if (xs.Length == ys.Length)
      {
        for (var i = xs.Length - 1; i >= 0; i--)
        {
          if (!__segmentComparer.Equals(xs[i], ys[i]))
            return false;
        }
        return true;
      }
      return false;
    }

    /// <inheritdoc />
    public override bool Equals(object obj)
    {
      return obj is SymbolTreeFolder syzygy && Equals(this, syzygy);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
      return HashCodeUtils.Combine((System.Collections.IEnumerable) _segments?.Select(s => s == null ? 0 : __segmentComparer.GetHashCode(s)));
    }

    /// <summary>
    /// Most appropriate to use for display reasons.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
      return GetPath(true);
    }
    #endregion
  }
}
