/*
 * An immutable record that pairs a frequency method with an optional calendar code and an interval
 * count.
 */
namespace Storm.Ui.VeldeliaConversion;

public record GdmFrequency(
    FrequencyMethod FrequencyMethod,
    string? Calendar,
    int Interval);
