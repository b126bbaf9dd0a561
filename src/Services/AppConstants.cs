using System.Windows;

namespace DalsaLix.Services
{
    public static class AppConstants
    {
        /// <summary>
        /// Base address that service requests are built from: the environment variable
        /// DALSALIX_API_BASE_URL when it is set, else the address of the server.
        /// </summary>
        public static string API_BASE_URL =>
            Environment.GetEnvironmentVariable("DALSALIX_API_BASE_URL") is { Length: > 0 } url
                ? url.TrimEnd('/')
                : "http://203.0.113.10:88/api";
    }
}
