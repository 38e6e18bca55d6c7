/*
 * Shared Field instances for well-known fields: a marker Empty field, a top-level MidPoint, and a
 * Legacy set either built from DefaultFieldSpecs entries or taken from Fields. Static
 * initialisation creates each value once, and every caller gets the same instance by reference.
 * GvFieldMap indexes a subset of Legacy by key. An exception type with standard constructors
 * follows.
 */
using System;

namespace Ellevo.Data.TorriRix
{
  public static class SpecialFields
  {
    /// <summary>
    /// A MarkerField, not built from any DefaultFieldSpecs entry.
    /// </summary>
    public static Field Empty { get; } = new MarkerField("Empty");

    /// <summary>
    /// This is separate from Legacy.MidPoint; GvFieldMap maps the MidPoint key to Legacy.MidPoint,
    /// not to this property.
    /// </summary>
    public static Field<double?> MidPoint { get; } = FidField.Make<double?>(DefaultFieldSpecs.MidPoint, FieldDataType.Real);

    public static class Legacy
    {
      /// <summary>
      /// Underlier, ResolvedContract, ContractDate and Last are public static fields, not get-only
      /// properties, so they can be reassigned. GvFieldMap copies Last when its static constructor
      /// runs and would not see a later assignment.
      /// </summary>
      public static Field<string> Underlier = FidField.Make<string>(DefaultFieldSpecs.Underlier, FieldDataType.Text);
      public static Field<string> ResolvedContract = FidField.Make<string>(DefaultFieldSpecs.ResolvedContract, FieldDataType.Text, name: "ResolvedContract");
      /// <summary>
      /// Unlike its neighbours, this is a CustomField with its own name and label, not built from a
      /// DefaultFieldSpecs entry.
      /// </summary>
      public static Field<DateTime?> ContractDate = new CustomField<DateTime?>("ContractDate", FieldDataType.Date, "Contract date");
      /// <summary>
      /// Weight, Open, High, Low, Close, Volume, OpenInterest and DisplayDate reuse the objects
      /// that Fields exposes instead of creating new ones, so both classes share these instances.
      /// </summary>
      public static Field<double?> Weight { get; } = Fields.Weight;
      public static Field<double?> Last = FidField.Make<double?>(DefaultFieldSpecs.Last);
      public static Field<double?> PrevLast { get; } = FidField.Make<double?>(DefaultFieldSpecs.PrevLast, name: "PrevPrice", abbreviatedName: "PL");
      public static Field<double?> MostRecentValue { get; } = FidField.Make<double?>(DefaultFieldSpecs.MostRecentValue, name: "MostRecentValue");
      public static Field<DateTime?> MostRecentValueDate { get; } = FidField.Make<DateTime?>(DefaultFieldSpecs.MostRecentValueDate, name: "MostRecentValueDate");
      public static Field<double?> Bid { get; } = FidField.Make<double?>(DefaultFieldSpecs.Bid);
      public static Field<DateTime?> BidDateTimeUtc { get; } = FidField.Make<DateTime?>(DefaultFieldSpecs.BidDateTimeUtc, name: "BidDateTimeUtc");
      public static Field<double?> Ask { get; } = FidField.Make<double?>(DefaultFieldSpecs.Ask);
      public static Field<DateTime?> AskDateTimeUtc { get; } = FidField.Make<DateTime?>(DefaultFieldSpecs.AskDateTimeUtc, name: "AskDateTimeUtc");
      public static Field<double?> Open { get; } = Fields.Open;
      public static Field<double?> High { get; } = Fields.High;
      public static Field<double?> Low { get; } = Fields.Low;
      public static Field<double?> MidPoint { get; } = FidField.Make<double?>(DefaultFieldSpecs.MidPoint, FieldDataType.Real);
      public static Field<double?> Close { get; } = Fields.Close;
      /// <summary>
      /// Volume and OpenInterest are typed long?, prices double? and timestamps DateTime?.
      /// </summary>
      public static Field<long?> Volume { get; } = Fields.Volume;
      public static Field<long?> OpenInterest { get; } = Fields.OpenInterest;
      public static Field<DateTime?> DisplayDate { get; } = Fields.DisplayDate;
      public static Field<DateTime?> TradeDateTimeUtc { get; } = FidField.Make<DateTime?>(DefaultFieldSpecs.TradeDateTimeUtc, name: "TradeDateTimeUtc");
      public static Field<double?> NetChange { get; } = FidField.Make<double?>(DefaultFieldSpecs.NetChange, name: "NetChange");
      public static Field<double?> PercentChange { get; } = FidField.Make<double?>(DefaultFieldSpecs.PercentChange, name: "PercentChange");
      public static Field<DateTime?> TradeStartTimeUtc { get; } = FidField.Make<DateTime?>(DefaultFieldSpecs.TradeStartTimeUtc, name: "TradeStartTimeUtc");
      public static Field<DateTime?> TradeStopTimeUtc { get; } = FidField.Make<DateTime?>(DefaultFieldSpecs.TradeStopTimeUtc, name: "TradeStopTimeUtc");
      public static Field<DateTime?> SessionStartTimeUtc { get; } = FidField.Make<DateTime?>(DefaultFieldSpecs.SessionStartTimeUtc, name: "SessionStartTimeUtc");
      public static Field<DateTime?> SessionStopTimeUtc { get; } = FidField.Make<DateTime?>(DefaultFieldSpecs.SessionStopTimeUtc, name: "SessionStopTimeUtc");
      public static Field<DateTime?> BlockTradeDateTimeUtc { get; } = FidField.Make<DateTime?>(DefaultFieldSpecs.BlockTradeDateTimeUtc, name: "BlockTradeDateTimeUtc");
      public static Field<DateTime?> SettleUpdateTime { get; } = FidField.Make<DateTime?>(DefaultFieldSpecs.SettleUpdateTime, name: "SettleUpdateTime");
      public static Field<DateTime?> PrevSettleUpdateTime { get; } = FidField.Make<DateTime?>(DefaultFieldSpecs.PrevSettleUpdateTime, name: "PrevSettleUpdateTime");
    }
  }

  /// <summary>
  /// Adds no state of its own, only the three standard Exception constructors.
  /// </summary>
  public class StorageFieldSerializationException : Exception
  {
    public StorageFieldSerializationException() { }
    public StorageFieldSerializationException(string message) : base(message) { }
    public StorageFieldSerializationException(string message, Exception innerException) : base(message, innerException) { }
  }
}
