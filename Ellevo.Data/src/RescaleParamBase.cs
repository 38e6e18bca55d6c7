/*
 * Represents one rescale parameter, either an interpolation or an aggregation type; each
 * serializes through RescaleFormula and compares by its single enum value. The base makes
 * subclasses define Equals and GetHashCode and routes == and != through Equals. Two nulls are
 * equal, and null against non-null is unequal. The two kinds never equal each other, because
 * Equals(object) checks the runtime type first.
 */
using System;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data
{
	public abstract class RescaleParamBase
	{
		public abstract string Serialized { get; }
		public abstract override bool Equals(object obj);
		public abstract override int GetHashCode();

		public static bool operator ==(RescaleParamBase first, RescaleParamBase second)
		{
			// Using "is null" instead of == keeps the null check from recursing into this
			// operator.
			return first is null ? second is null : first.Equals(second);
		}

		public static bool operator !=(RescaleParamBase first, RescaleParamBase second)
		{
			return first is null ? second is not null : !first.Equals(second);
		}
	}

	public sealed class RescaleInterpolationParam : RescaleParamBase, IEquatable<RescaleInterpolationParam>
	{
		public RescaleInterpolationParam(RescaleInterpolation interpolation)
		{
			Interpolation = interpolation;
		}

		public RescaleInterpolation Interpolation { get; }

		public override string Serialized => RescaleFormula.Serialize(Interpolation);

		public bool Equals(RescaleInterpolationParam other)
		{
			return Interpolation == other.Interpolation;
		}

		public override int GetHashCode()
		{
			return Interpolation.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			return obj is RescaleInterpolationParam other && Equals(other);
		}
	}

	public sealed class RescaleAggregationParam : RescaleParamBase, IEquatable<RescaleAggregationParam>
	{
		public RescaleAggregationParam(RescaleAggregationType aggregationType)
		{
			AggregationType = aggregationType;
		}

		public RescaleAggregationType AggregationType { get; }
		public override string Serialized => RescaleFormula.Serialize(AggregationType);

		public override int GetHashCode()
		{
			return AggregationType.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			return obj is RescaleAggregationParam other && Equals(other);
		}

		public bool Equals(RescaleAggregationParam other)
		{
			return AggregationType == other.AggregationType;
		}
	}
}
