using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

namespace Storm.Rtd
{
	public sealed partial class DynamicQuote
	{
		/// <summary>
		/// Finds the quote field a requested name reads: through the field set's transforms first, then by the field's own name.
		/// </summary>
		private (Field field, Transform transform)? TryResolveField(String fieldName)
		{
			var byName = _byName;

			if (byName == null || fieldName == null)
				return null;

			if (_transforms != null &&
			    _transforms.Mapping.TryGetValue(fieldName, out var transform) &&
			    byName.TryGetValue(transform.TargetName, out var target))
				return (target, transform);

			if (byName.TryGetValue(fieldName, out var field))
				return (field, Transform.Empty);

			return null;
		}

		private sealed partial class FieldTransforms
		{
			private static async Task LoadFromFieldSet(FieldSetId fieldSetId, FieldSetFacet fieldSetFacet, IReadOnlyMap<String, Field> quoteFieldsMap, TaskCompletionSource<FieldTransforms> tcs)
			{
				try
				{
					var (fieldSpecs, aliases) = await FieldAliasHelper.EnsureAliases(fieldSetId, fieldSetFacet, CancellationToken.None);

					var fidsToNamesBuilder = new Dictionary<String, String>(FieldSpecHelper.FidComparerInstance);

					foreach (var spec in fieldSpecs)
						fidsToNamesBuilder.TryAdd(spec.Key, spec.Name);

					var fidsToNames = new ReadOnlyMap<String, String, FidEqualityComparer>(fidsToNamesBuilder, FieldSpecHelper.FidComparerInstance);
					var transformsMap = new Dictionary<String, Transform>(StringComparer.OrdinalIgnoreCase);

					foreach (var (fieldName, transformDef) in __customTransforms)
						ProcessCustom(fieldName, in transformDef, fidsToNames, quoteFieldsMap, transformsMap);

					foreach (var (alias, targetFieldName) in aliases)
						AddAlias(alias, targetFieldName, quoteFieldsMap, transformsMap);

					var instance = new FieldTransforms(new ReadOnlyMap<String, Transform>(transformsMap, StringComparer.OrdinalIgnoreCase));

					lock (__syncRoot)
						__instances[fieldSetId] = instance;

					tcs.TrySetResult(instance);
				}
				catch (Exception ex)
				{
					tcs.TrySetException(ex);
				}
			}
		}
	}
}
