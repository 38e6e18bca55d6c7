namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Told of the message of the day that the login response carries.
    /// </summary>
    public interface MessageOfTheDayListener
    {
        void OnMessageOfTheDay(string message);
    }
}
