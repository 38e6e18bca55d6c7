/*
 * Two-way lookup between the default field-spec keys and the SpecialFields.Legacy Field objects,
 * built once by the static constructor. Name lookups accept keys with or without the "gv." prefix.
 * GetName and GetField throw KeyNotFoundException for an unmapped entry, while the Try methods
 * return false.
 */
using System.Collections.Generic;
using System.Linq;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
  public static class GvFieldMap
  {
    static GvFieldMap()
    {
      // FidComparerInstance already treats "gv.X" and "X" as equal, and the lookups also strip the
      // prefix before searching.
      _namesToFields = new Dictionary<string, Field>(FieldSpecHelper.FidComparerInstance)
      {
        { DefaultFieldSpecs.Last.Key, SpecialFields.Legacy.Last },
        { DefaultFieldSpecs.PrevLast.Key, SpecialFields.Legacy.PrevLast },
        { DefaultFieldSpecs.Bid.Key, SpecialFields.Legacy.Bid },
        { DefaultFieldSpecs.Ask.Key, SpecialFields.Legacy.Ask },
        { DefaultFieldSpecs.Open.Key, SpecialFields.Legacy.Open },
        { DefaultFieldSpecs.High.Key, SpecialFields.Legacy.High },
        { DefaultFieldSpecs.Low.Key, SpecialFields.Legacy.Low },
        { DefaultFieldSpecs.Close.Key, SpecialFields.Legacy.Close },
        { DefaultFieldSpecs.MidPoint.Key, SpecialFields.Legacy.MidPoint },
        { DefaultFieldSpecs.Volume.Key, SpecialFields.Legacy.Volume },
        { DefaultFieldSpecs.OpenInterest.Key, SpecialFields.Legacy.OpenInterest }
      };
      // This is the inverse map. ToDictionary throws if two keys share one Field, so each legacy
      // field may appear only once above.
      _fieldsToNames = _namesToFields.ToDictionary(pair => pair.Value, pair => pair.Key);
    }

    public static string GetName(Field field)
      => _fieldsToNames[field];

    public static Field GetField(string name)
    {
      name = AsyncQueryHelpers.StripGvPrefix(name);
      return _namesToFields[name];
    }
    public static bool TryGetName(Field field, out string result)
      => _fieldsToNames.TryGetValue(field, out result);
    public static bool TryGetField(string name, out Field result)
      => _namesToFields.TryGetValue(AsyncQueryHelpers.StripGvPrefix(name), out result);

    private static readonly Dictionary<string, Field> _namesToFields;

    private static readonly Dictionary<Field, string> _fieldsToNames;
  }

}
