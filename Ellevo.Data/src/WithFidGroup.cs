namespace Ellevo.Data
{
  public interface WithFidGroup
  {
    // NOTE:
    // This is for internal use at the moment. Most instances will have null 
    // in this property.
    //
    // Values such as ADAPT_MEM, ADAPT_MAT will be returned for symbols that
    // are not "real", and their Id value is used to construct a Position based
    // curve/symbol later on.
    string FidGroup { get; }
  }
}
