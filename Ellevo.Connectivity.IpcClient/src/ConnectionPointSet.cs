/*
 * Holds a non-empty, ordered list of connection points with an optional environment name, compared
 * by value. Every constructor funnels into the ReadOnlyArray one, which rejects a default or empty
 * array. The single-point and enumerable forms throw ArgumentNullException for null input before
 * that.
 */
using System;
using System.Collections.Generic;

using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Connectivity.IpcClient
{
    public sealed class ConnectionPointSet : IEquatable<ConnectionPointSet>
    {
        public ConnectionPointSet(ConnectionPoint connectionPoint, string? environment = null)
            : this(new[] { connectionPoint ?? throw new ArgumentNullException(nameof(connectionPoint)) }.ToReadOnlyArray(), environment)
        {
        }

        public ConnectionPointSet(IEnumerable<ConnectionPoint> connectionPoints, string? environment = null)
            : this((connectionPoints ?? throw new ArgumentNullException(nameof(connectionPoints))).ToReadOnlyArray(), environment)
        {
        }

        public ConnectionPointSet(ReadOnlyArray<ConnectionPoint> connectionPoints, string? environment = null)
        {
            if (connectionPoints.IsDefaultOrEmpty)
            {
                throw new ArgumentException("Invalid collection of connection points.", nameof(connectionPoints));
            }

            ConnectionPoints = connectionPoints;
            Environment = environment;
        }

        public string? Environment { get; }

        public ReadOnlyArray<ConnectionPoint> ConnectionPoints { get; }

        public override bool Equals(object? obj)
        {
            if (!(obj is ConnectionPointSet other)) return false;
            return Equals(other);
        }

        /// <summary>
        /// Environment must match exactly, including case, and the points must be equal pairwise in
        /// the same order. The same points in a different order therefore make two sets unequal.
        /// </summary>
        public bool Equals(ConnectionPointSet? other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (other is null) return false;

            if (!string.Equals(Environment, other.Environment)) return false;
            if (ConnectionPoints.Length != other.ConnectionPoints.Length) return false;

            for (var i = 0; i < ConnectionPoints.Length; ++i)
            {
                if (!ConnectionPoints[i].Equals(other.ConnectionPoints[i])) return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // A null Environment contributes 0 to the hash.
            return HashCodeUtils.Combine(Environment?.GetHashCode() ?? 0, HashCodeUtils.Combine(ConnectionPoints));
        }

        /// <summary>
        /// Both null or the same reference are equal. Otherwise x.Equals decides, and a null x
        /// equals only a null y.
        /// </summary>
        public static bool operator ==(ConnectionPointSet x, ConnectionPointSet y)
        {
            if (ReferenceEquals(x, y)) return true;

            return x?.Equals(y) ?? y is null;
        }

        public static bool operator !=(ConnectionPointSet x, ConnectionPointSet y)
        {
            if (ReferenceEquals(x, y)) return false;

            return !(x?.Equals(y) ?? y is null);
        }
    }
}
