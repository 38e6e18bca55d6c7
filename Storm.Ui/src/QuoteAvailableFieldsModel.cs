using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

namespace Storm.Ui
{
	/// <summary>
	/// Model of fields available for a quote sheet. Corresponds to a field set.
	/// </summary>
	public sealed class QuoteAvailableFieldsModel : IDisposable
	{
		internal FieldSetId SetId
		{
			get;
		}

		/// <summary>
		/// The display name of the field set associated with the quote sheet.
		/// </summary>
		public string DisplayName
		{
			get;
		}

		internal IEnumerable<FieldSpec> AllFields
		{
			get;
		}

		/// <summary>
		/// A collection of fields which can still be added to the quote sheet.
		/// </summary>
		public ObservableCollection<FieldSpec> AvailableFields
		{
			get;
		}

		const string __askDateTimeUtcFid  = "askdatetimegmt",
		             __bidDateTimeUtcFid  = "biddatetimegmt",
		             __tradeDateTimeUtcFid = "tradedatetimegmt";
		const string __closeFid            = "close",
		             __historicCloseFid    = "histclose";
		const string __askDateFieldName   = "Ask Date",
		             __askTimeFieldName   = "Ask Time",
		             __bidDateFieldName   = "Bid Date",
		             __bidTimeFieldName   = "Bid Time",
		             __tradeDateFieldName = "Trade Date",
		             __tradeTimeFieldName = "Trade Time";
		const string __settleFieldName     = "Settle";

		readonly ObservableCollection<FieldSpec> _selectedFields;
		bool                                     _disposed;

		/// <summary>
		/// Create a model containing fields for the given field set.
		/// </summary>
		/// <param name="setId">the field set to be quoted</param>
		/// <param name="allFields">all available fields (including aliases)</param>
		/// <param name="selectedFields">quote sheet columns already selected</param>
		public QuoteAvailableFieldsModel(FieldSetId setId, IEnumerable<FieldSpec> allFields, ObservableCollection<FieldSpec> selectedFields)
		{
			SetId            = setId;
			DisplayName      = setId.ToDisplayName();
			AllFields        = PrepareFields(allFields?.ToList().NullIfEmpty() ?? (DefaultFieldSet.SetFields).GetFieldsFor(FieldQueryTypeSupport.Quote)).ToList();
			AvailableFields  = new ObservableCollection<FieldSpec>();
			_selectedFields  = selectedFields;
			_selectedFields.CollectionChanged += OnSelectedFieldsChanged;
			ResetAvailableFields();
		}

		/// <summary>
		/// Create a model containing the fields of another model for the same field set, and share collection of selected fields with another object.
		/// </summary>
		/// <param name="other">another quote field model corresponding to the field set to be quoted</param>
		/// <param name="selectedFields">quote sheet columns already selected</param>
		public QuoteAvailableFieldsModel(QuoteAvailableFieldsModel other, ObservableCollection<FieldSpec> selectedFields)
		{
			SetId           = other.SetId;
			DisplayName     = SetId.ToDisplayName();
			AllFields       = other.AllFields.ToList();
			AvailableFields = new ObservableCollection<FieldSpec>(other.AvailableFields);
			_selectedFields  = selectedFields;
			_selectedFields.CollectionChanged += OnSelectedFieldsChanged;
		}

		/// <summary>
		/// Get all fields associated with a FID.
		/// </summary>
		public IEnumerable<FieldSpec> GetFieldAndAliasesForName(string fieldKey) =>
			AllFields.Where(fs => fs.Key == fieldKey);

		IEnumerable<FieldSpec> PrepareFields(IEnumerable<FieldSpec> fields)
		{
			var fieldsByName = fields.ToLookup(f => f.Name, StringComparer.OrdinalIgnoreCase);
			foreach(var field in fields)
			{
				var key = field.Key;
				if(key.StartsWith("gv.")) // remove the gv. prefix so that fields will be canonical FIDs
				{
					key = key.Substring(3);
				}
				switch(key)
				{
					case __askDateTimeUtcFid:
						yield return field;
						if(!fieldsByName.Contains(__askDateFieldName))
						{
							yield return CopySpec(field, __askDateFieldName, FieldValueType.Date);
						}
						if(!fieldsByName.Contains(__askTimeFieldName))
						{
							yield return CopySpec(field, __askTimeFieldName, FieldValueType.Time);
						}
						break;
					case __bidDateTimeUtcFid:
						yield return field;
						if(!fieldsByName.Contains(__bidDateFieldName))
						{
							yield return CopySpec(field, __bidDateFieldName, FieldValueType.Date);
						}
						if(!fieldsByName.Contains(__bidTimeFieldName))
						{
							yield return CopySpec(field, __bidTimeFieldName, FieldValueType.Time);
						}
						break;
					case __tradeDateTimeUtcFid:
						yield return field;
						if(!fieldsByName.Contains(__tradeDateFieldName))
						{
							yield return CopySpec(field, __tradeDateFieldName, FieldValueType.Date);
						}
						if(!fieldsByName.Contains(__tradeTimeFieldName))
						{
							yield return CopySpec(field, __tradeTimeFieldName, FieldValueType.Time);
						}
						break;
					case __closeFid:
						if(!String.Equals(field.Name, __settleFieldName, StringComparison.OrdinalIgnoreCase) && !fieldsByName.Contains(__settleFieldName))
						{
							yield return CopySpec(field, __settleFieldName);
						}
						else
						{
							yield return field;
						}
						break;
					case __historicCloseFid:
						if(!String.Equals(field.Name, "Close", StringComparison.OrdinalIgnoreCase))
						{
							yield return CopySpec(field, "Close");
						}
						else
						{
							yield return field;
						}
						break;
					default:
						yield return field;
						break;
				}
			}
		}

		internal static FieldSpec CopySpec(in FieldSpec spec, string name, FieldValueType? type = null, FieldRole role = FieldRole.None) =>
			new FieldSpec(spec.Key, name, spec.Description, type ?? spec.ValueType, spec.SubscriptionGroup,
			              spec.AggregationMethod, role, spec.RoleGroup,
			              spec.WeightFieldKey, spec.QueryTypes, spec.PrimaryStatus, spec.IsSimulated);

		void OnSelectedFieldsChanged(object? sender, NotifyCollectionChangedEventArgs args)
		{
			switch(args.Action)
			{
				case NotifyCollectionChangedAction.Add:
				case NotifyCollectionChangedAction.Remove:
				case NotifyCollectionChangedAction.Reset:
					ResetAvailableFields();
					break;
			}
		}

		void ResetAvailableFields()
		{
			var selectedFields = _selectedFields;
			AvailableFields.ResetWith(AllFields.Where(f => !selectedFields.Contains(f)));
		}

		public override string ToString() =>
			SetId?.ToString() ?? "Unknown";

		public void Dispose()
		{
			if(!_disposed)
			{
				_selectedFields.CollectionChanged -= OnSelectedFieldsChanged;
				_disposed                           =  true;
			}
		}
	}
}
