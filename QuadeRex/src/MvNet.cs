using System.Net.Http;

namespace QuadeRex
{
    /// <summary>Network helpers shared by the whole process.</summary>
    public static class MvNet
    {
        /// <summary>One HttpClient for the process, as HttpClient is meant to be shared.</summary>
        public static HttpClient SharedHttpClient { get; } = new HttpClient();
    }
}
