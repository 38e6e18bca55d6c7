namespace Storm.Ui
{
    /// <summary>
    /// The user's choices about release notifications (kept by <see cref="UpgradeUtil"/>).
    /// </summary>
    public class UpgradeSettings
    {
        public UpgradeNotificationBehaviour NotificationBehaviour { get; set; }

        public UpgradeSettings Clone()
        {
            return (UpgradeSettings)MemberwiseClone();
        }
    }
}
