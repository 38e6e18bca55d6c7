using QuadeRex.Reflection;

namespace Ellevo.Data
{
    /// <summary>
    /// Alert subscription frequency.
    /// </summary>
    public enum AlertFrequency
    {
        /// <summary>
        /// Subscriber will be notified of the alert only once.
        /// </summary>
        [DisplayNameEx("Once")]
        Once = 0,

        /// <summary>
        /// Subscriber will be notified of the alert every time it is triggered.
        /// </summary>
        [DisplayNameEx("Every Time")]
        EveryTime = 1
    }
}
