namespace Ellevo.Data
{
  // Can push its state down low (as final as it gets)
  // Only applies to TimeSeries so far. But could be used
  // on other implementation, too
  public interface WithStatePush
  {
    // Take current state and push it to adaptiv engine
    Ellevo.Data.StatePushMode PushState(StatePushCallback pushCallback);
  }
}
