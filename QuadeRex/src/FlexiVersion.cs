using System;

namespace QuadeRex
{
    /// <summary>
    /// A version of up to four parts where the parts not given stay empty (null), e.g. "5.2" has no build or revision.
    /// Differences between versions are versions too: <c>DiffTo</c> takes the other version's parts from this one's.
    /// </summary>
    public readonly struct FlexiVersion : IEquatable<FlexiVersion>, IComparable<FlexiVersion>
    {
        public static readonly FlexiVersion Empty = default;

        public FlexiVersion(int? major, int? minor = null, int? build = null, int? revision = null)
        {
            Major = major;
            Minor = minor;
            Build = build;
            Revision = revision;
        }

        public int? Major { get; }
        public int? Minor { get; }
        public int? Build { get; }
        public int? Revision { get; }

        public bool IsEmpty => !Major.HasValue && !Minor.HasValue && !Build.HasValue && !Revision.HasValue;

        public static FlexiVersion? TryParse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            var parts = text.Trim().Split('.');
            if (parts.Length > 4)
                return null;
            var values = new int?[4];
            for (var i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], out var value) || value < 0)
                    return null;
                values[i] = value;
            }
            return new FlexiVersion(values[0], values[1], values[2], values[3]);
        }

        public FlexiVersion DiffTo(FlexiVersion other)
            => new FlexiVersion(Diff(Major, other.Major), Diff(Minor, other.Minor), Diff(Build, other.Build), Diff(Revision, other.Revision));

        static int? Diff(int? a, int? b) => a.HasValue || b.HasValue ? (a ?? 0) - (b ?? 0) : (int?)null;

        public static implicit operator FlexiVersion(Version version)
        {
            if (version == null)
                return Empty;
            return new FlexiVersion(version.Major, version.Minor,
                version.Build < 0 ? (int?)null : version.Build, version.Revision < 0 ? (int?)null : version.Revision);
        }

        public int CompareTo(FlexiVersion other)
        {
            var c = (Major ?? 0).CompareTo(other.Major ?? 0);
            if (c == 0) c = (Minor ?? 0).CompareTo(other.Minor ?? 0);
            if (c == 0) c = (Build ?? 0).CompareTo(other.Build ?? 0);
            if (c == 0) c = (Revision ?? 0).CompareTo(other.Revision ?? 0);
            return c;
        }

        public bool Equals(FlexiVersion other)
            => Major == other.Major && Minor == other.Minor && Build == other.Build && Revision == other.Revision;

        public override bool Equals(object obj) => obj is FlexiVersion other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Major, Minor, Build, Revision);

        public override string ToString()
        {
            var text = "";
            foreach (var part in new[] { Major, Minor, Build, Revision })
            {
                if (!part.HasValue)
                    break;
                text += (text.Length == 0 ? "" : ".") + part.Value;
            }
            return text;
        }

        public static bool operator ==(FlexiVersion a, FlexiVersion b) => a.Equals(b);
        public static bool operator !=(FlexiVersion a, FlexiVersion b) => !a.Equals(b);
        public static bool operator <(FlexiVersion a, FlexiVersion b) => a.CompareTo(b) < 0;
        public static bool operator >(FlexiVersion a, FlexiVersion b) => a.CompareTo(b) > 0;
        public static bool operator <=(FlexiVersion a, FlexiVersion b) => a.CompareTo(b) <= 0;
        public static bool operator >=(FlexiVersion a, FlexiVersion b) => a.CompareTo(b) >= 0;
    }
}
