namespace Storm.Ui
{
    /// <summary>
    /// Whether the user is told of new releases.
    /// </summary>
    public enum UpgradeNotificationBehaviour
    {
        RemindMeLater,
        Disabled
    }
}
