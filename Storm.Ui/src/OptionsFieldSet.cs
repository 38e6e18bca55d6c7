/*
 * Describes a fixed set of option analytics fields (delta, theta, vega and others) through one
 * shared object. The field list is built once, the status is always loaded with no error, and
 * nothing changes afterwards, so the change events never hold any subscriber.
 */
using System;
using System.Collections.Generic;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;

namespace Storm.Ui
{
	internal sealed class OptionsFieldSet : FieldSet, WithFieldSetId, WithSynchronizationStatus, System.ComponentModel.INotifyPropertyChanged, IDisposable
	{
		/// <summary>
		/// Built once when the type is first used; Fields returns this same array to every caller.
		/// </summary>
		private static readonly ReadOnlyArray<FieldSpec> __fields = EnumerableExtensions.ToReadOnlyArray((IEnumerable<FieldSpec>)new List<FieldSpec>
		{
			MakeSpec("delta", "Delta", "Option analytics delta"),
			MakeSpec("ghamma", "Gamma", "Option analytics gamma"),
			MakeSpec("impvol", "Imp Vol", "Option analytics implied volatility"),
			MakeSpec("rho", "Rho", "Option analytics rho"),
			MakeSpec("theoval", "Theo Val", "Option analytics theoretical value"),
			MakeSpec("theta", "Theta", "Option analytics theta"),
			MakeSpec("vega", "Vega", "Option analytics vega")
		});

		public static OptionsFieldSet Instance { get; } = new OptionsFieldSet();


		/// <summary>
		/// The empty accessors drop every handler, since the field set never loads anything after
		/// construction.
		/// </summary>
		public event FieldsLoadedEventHandler FieldsLoaded
		{
			add
			{
			}
			remove
			{
			}
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
		{
			add
			{
			}
			remove
			{
			}
		}

		/// <summary>
		/// Private, so Instance is the only object of this type.
		/// </summary>
		private OptionsFieldSet()
		{
		}

		public FieldSetId Id => global::Storm.Ui.OptionsFieldSetId.Instance;

		public ReadOnlyArray<FieldSpec> Fields => __fields;

		public SynchronizationStatus Status => SynchronizationStatus.Loaded;

		public string ErrorMessage => null;

		public void Dispose()
		{
		}

		/// <summary>
		/// Only key, name and description vary; every spec is a double, with no aggregation or
		/// role, and supports quote and daily queries.
		/// </summary>
		private static FieldSpec MakeSpec(string key, string name, string description)
		{
			return new FieldSpec(key, name, description, FieldValueType.Double, null, FieldAggregationMethod.None, FieldRole.None, null, null, FieldQueryTypeSupport.Quote | FieldQueryTypeSupport.Daily, FieldPrimaryStatus.None, false);
		}
	}
}
