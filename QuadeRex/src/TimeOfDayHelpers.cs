namespace QuadeRex;

public static class TimeOfDayHelpers
{
   //
   // Gets an instance which represents the invalid value.
   //

   public static TimeOfDay InvalidValue { get; } = new( true );
}
