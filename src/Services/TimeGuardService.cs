using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace DalsaLix.Services
{
    /// <summary>
    /// Phát hiện thời gian hệ thống bị lùi về quá khứ: giữ thời điểm muộn nhất từng thấy trong
    /// %LOCALAPPDATA%\DalsaLix\.security\ (cạnh license cache) và so với giờ hiện tại khi khởi động.
    /// </summary>
    public class TimeGuardService
    {
        private static TimeGuardService? _instance;
        private static readonly object _lock = new object();

        private static readonly string GUARD_FILE = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DalsaLix", ".security", "time_guard.dat");

        public static TimeGuardService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        _instance ??= new TimeGuardService();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// True when the clock is behind the latest time seen; that time is then kept, not
        /// replaced, until ResetTimeGuard.
        /// </summary>
        public bool IsTimeTampered { get; private set; }

        private TimeGuardService()
        {
            try
            {
                var now = DateTime.UtcNow;
                if (File.Exists(GUARD_FILE) &&
                    DateTime.TryParse(File.ReadAllText(GUARD_FILE), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var lastSeen) &&
                    now < lastSeen)
                {
                    IsTimeTampered = true;
                    Debug.WriteLine($"[TimeGuard] Thời gian hệ thống {now:O} lùi so với {lastSeen:O}");
                    return;
                }
                RecordTime(now);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[TimeGuard] Lỗi kiểm tra thời gian: {ex.Message}");
            }
        }

        public void ResetTimeGuard()
        {
            IsTimeTampered = false;
            try
            {
                RecordTime(DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[TimeGuard] Lỗi ghi thời gian: {ex.Message}");
            }
        }

        private static void RecordTime(DateTime utcNow)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GUARD_FILE)!);
            File.WriteAllText(GUARD_FILE, utcNow.ToString("O", CultureInfo.InvariantCulture));
        }
    }
}
