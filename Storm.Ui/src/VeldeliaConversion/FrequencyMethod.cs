namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// The frequency a range URI of the converted workbook asks for.
    /// </summary>
    public enum FrequencyMethod
    {
        Default,
        Secondly,
        Minutely,
        Minutely5,
        Minutely10,
        Minutely15,
        Minutely30,
        Hourly,
        Daily,
        Business,
        Weekly,
        Monthly,
        Quarterly,
        Annually
    }
}
