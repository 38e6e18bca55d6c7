/*
 * Plain settings holder for a converted curve series. GdmCurvesManager fills it from the range's
 * dates, cell references and frequency, then serializes it with PropertyStore.Save into the insert
 * settings' description.
 */
using Storm.Layout;
using System;

namespace Storm.Ui.VeldeliaConversion
{
    public class ConversionCurveSeriesConfig
    {
        [Saveable] public int NumberOfResults;
        [Saveable] public int NumberOfDates;
        [Saveable] public bool DisplayDates;
        [Saveable] public string DateFromCell { get; set; }
        [Saveable] public string DateToCell { get; set;}
        [Saveable] public DateTime? DateFrom { get; set; }
        [Saveable] public DateTime? DateTo { get; set; }
        [Saveable] public Ellevo.Data.VeldeliaSymbolFrequencyType? FrequencyType { get; set; }
        [Saveable] public int Compression { get; set; }
    }
}
