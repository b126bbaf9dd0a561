using System.Windows;

namespace DalsaLix.Services
{
    public static class AppConstants
    {
        /// <summary>
        /// Base address that service requests are built from.
        /// </summary>
        public const string API_BASE_URL = "http://203.0.113.10:88/api";
    }
}
