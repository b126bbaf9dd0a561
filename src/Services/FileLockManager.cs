using System;
using System.IO;
using System.Text.Json;

namespace DalsaLix.Services
{
    /// <summary>
    /// Quản lý lock file để đảm bảo chỉ một instance có quyền ghi elements.data
    /// Sử dụng lock file riêng biệt (elements.data.lock) thay vì lock trực tiếp file data
    /// </summary>
    public class FileLockManager
    {
        /// <summary>
        /// Only the most recent lock taken by this object is tracked, and ReleaseLock deletes only
        /// that one.
        /// </summary>
        private string? _currentLockFilePath;
        private string? _currentDataFilePath;

        public class LockInfo
        {
            public int ProcessId { get; set; }
            public DateTime LockTime { get; set; }
            public string InstanceId { get; set; } = "";
            public string MachineName { get; set; } = "";
        }

        /// <summary>
        /// Thử acquire lock cho file data. Trả về true nếu thành công, false nếu file đã bị lock.
        /// </summary>
        public bool TryAcquireLock(string dataFilePath, string instanceId)
        {
            if (string.IsNullOrEmpty(dataFilePath))
                return false;

            // The lock sits beside the data file, so "data.txt" locks through "data.txt.lock".
            var lockFilePath = dataFilePath + ".lock";

            try
            {
                // Kiểm tra lock file hiện tại
                if (File.Exists(lockFilePath))
                {
                    // A lock file that cannot be read or parsed throws, and the catch below
                    // returns false. A file holding JSON null deserializes to null and is
                    // replaced.
                    var existingLockJson = File.ReadAllText(lockFilePath);
                    var existingLock = JsonSerializer.Deserialize<LockInfo>(existingLockJson);

                    if (existingLock != null)
                    {
                        // Kiểm tra process có còn chạy không. The PID can be checked only on this
                        // machine, so a lock written on another machine counts as alive.
                        bool isProcessAlive = !string.Equals(existingLock.MachineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                            || IsProcessRunning(existingLock.ProcessId);

                        if (isProcessAlive)
                        {
                            // Process vẫn đang chạy -> không thể acquire lock
                            System.Diagnostics.Debug.WriteLine($"[FileLock] File is locked by PID {existingLock.ProcessId} on {existingLock.MachineName}");
                            // The current process also counts as alive, so acquiring again while
                            // this process's lock file exists returns false.
                            return false;
                        }
                        else
                        {
                            // Process đã chết mà quên xóa lock -> Xóa lock cũ (Stale Lock)
                            System.Diagnostics.Debug.WriteLine($"[FileLock] Removing stale lock from dead process {existingLock.ProcessId}");
                            File.Delete(lockFilePath);
                        }
                    }
                    else
                    {
                        File.Delete(lockFilePath);
                    }
                }

                // Tạo lock info mới
                var lockInfo = new LockInfo
                {
                    InstanceId = instanceId,
                    ProcessId = Environment.ProcessId,
                    LockTime = DateTime.Now,
                    MachineName = Environment.MachineName
                };

                var lockJson = JsonSerializer.Serialize(lockInfo, new JsonSerializerOptions { WriteIndented = true });
                // CreateNew fails when another instance has written the lock file since the check
                // above, so only one of them owns it.
                using (var lockWriter = new StreamWriter(new FileStream(lockFilePath, FileMode.CreateNew, FileAccess.Write)))
                    lockWriter.Write(lockJson);

                // Paths are recorded only after the write succeeds, so a failed write leaves no
                // lock tracked.
                _currentLockFilePath = lockFilePath;
                _currentDataFilePath = dataFilePath;

                System.Diagnostics.Debug.WriteLine($"[FileLock] ✓ Lock acquired for {Path.GetFileName(dataFilePath)}");
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[FileLock] Error acquiring lock: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Giải phóng lock hiện tại
        /// </summary>
        public void ReleaseLock()
        {
            // When the file is already gone, the state is still cleared, so repeated calls are
            // harmless.
            if (_currentLockFilePath != null && File.Exists(_currentLockFilePath))
            {
                try
                {
                    File.Delete(_currentLockFilePath);
                    System.Diagnostics.Debug.WriteLine($"[FileLock] ✓ Lock released for {Path.GetFileName(_currentDataFilePath)}");
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[FileLock] Error releasing lock: {ex.Message}");
                }
            }

            // State is cleared even when the delete failed, leaving the file for the next
            // acquirer's liveness check.
            _currentLockFilePath = null;
            _currentDataFilePath = null;
        }

        /// <summary>
        /// Đọc thông tin lock từ file lock
        /// </summary>
        public LockInfo? GetLockInfo(string dataFilePath)
        {
            var lockFilePath = dataFilePath + ".lock";

            if (!File.Exists(lockFilePath))
                return null;

            try
            {
                var lockJson = File.ReadAllText(lockFilePath);
                // Null is returned alike for a missing file, an unreadable file and invalid JSON.
                return JsonSerializer.Deserialize<LockInfo>(lockJson);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Kiểm tra process có đang chạy không (Check xác thực lock cũ quá hạn)
        /// </summary>
        private bool IsProcessRunning(int processId)
        {
            try
            {
                // GetProcessById throws when no process has the id, and that is read as dead. A
                // reused id held by another process reads as alive.
                using var process = System.Diagnostics.Process.GetProcessById(processId);
                return !process.HasExited;
            }
            catch
            {
                // Process không tồn tại
                return false;
            }
        }

        /// <summary>
        /// Kiểm tra có phải lock của instance hiện tại không
        /// </summary>
        public bool HasLock(string dataFilePath)
        {
            // Only path strings are compared, ignoring case. The lock file is not read, and
            // differing spellings of the same path do not match.
            return _currentDataFilePath != null && 
                   _currentDataFilePath.Equals(dataFilePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
