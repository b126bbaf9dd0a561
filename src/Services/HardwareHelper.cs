/*
 * Builds a machine identifier from up to four WMI sources: the baseboard serial, the processor ID,
 * the serial of the disk holding the system folder, and a physical network adapter's MAC. Each
 * value found is tagged, the values are joined with "|", and the result is hashed with SHA-256
 * into a grouped hex string. Each helper swallows errors and returns null, so a missing source
 * drops out and changes the hash rather than failing. The first result, including either fallback
 * string, is cached for the life of the process.
 */
using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace DalsaLix.Services
{
    /// <summary>
    /// Hỗ trợ lấy thông tin phần cứng để định danh máy tính (Hardware ID)
    /// </summary>
    public static class HardwareHelper
    {
        /// <summary>
        /// Never reset, so a fallback value produced by a temporary WMI failure stays until the
        /// process restarts.
        /// </summary>
        private static string? _cachedHwid;

        /// <summary>
        /// Lấy Hardware ID (HWID) của máy tính.
        /// ID này là hash của: Motherboard Serial + CPU ID + MAC Address + Disk Serial
        /// </summary>
        public static string GetHardwareId()
        {
            if (_cachedHwid != null) return _cachedHwid;

            try
            {
                // Collect multiple hardware identifiers
                var identifiers = new System.Collections.Generic.List<string>();

                // 1. Motherboard Serial
                string mbSerial = GetWmiProperty("Win32_BaseBoard", "SerialNumber");
                // The tags keep values from different sources apart, so the same text read from
                // two sources gives different combined strings.
                if (!string.IsNullOrWhiteSpace(mbSerial)) identifiers.Add("MB:" + mbSerial);

                // 2. CPU ID
                string cpuId = GetWmiProperty("Win32_Processor", "ProcessorId");
                if (!string.IsNullOrWhiteSpace(cpuId)) identifiers.Add("CPU:" + cpuId);

                // 3. System Disk Serial (C:)
                string diskSerial = GetSystemDiskSerial();
                if (!string.IsNullOrWhiteSpace(diskSerial)) identifiers.Add("DISK:" + diskSerial);

                // 4. MAC Address (Physical Adapter)
                string macAddress = GetMacAddress();
                if (!string.IsNullOrWhiteSpace(macAddress)) identifiers.Add("MAC:" + macAddress);

                // Every machine where all four sources are missing gets this same fixed value.
                if (identifiers.Count == 0)
                {
                    _cachedHwid = "UNKNOWN_HWID";
                    return _cachedHwid;
                }

                // Combine all identifiers and hash
                string combined = string.Join("|", identifiers);
                _cachedHwid = ComputeHardwareId(combined);
                return _cachedHwid;
            }
            catch
            {
                // Fallback in case of error (e.g., WMI restricted)
                _cachedHwid = "ERROR_HWID_" + Environment.MachineName;
                return _cachedHwid;
            }
        }

        private static string GetWmiProperty(string className, string propertyName)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher($"SELECT {propertyName} FROM {className}");
                foreach (var obj in searcher.Get())
                {
                    var value = obj[propertyName]?.ToString()?.Trim();
                    // Skips empty values and the two placeholder strings, and returns the first
                    // usable value among the instances WMI returns.
                    if (!string.IsNullOrEmpty(value) && value != "To Be Filled By O.E.M." && value != "Default string")
                    {
                        return value;
                    }
                }
            }
            catch { }
            // Returns null even though the return type is string. Callers check it with
            // IsNullOrWhiteSpace.
            return null;
        }

        private static string GetSystemDiskSerial()
        {
            try
            {
                // Takes the drive part of the system folder path, for example
                // "C:\Windows\system32" gives "C:".
                string systemDrive = Environment.GetFolderPath(Environment.SpecialFolder.System).Substring(0, 2);
                
                // Two association hops: from the logical drive to its partitions, then from each
                // partition to its physical disk. The first non-empty serial is returned.
                using var searcher = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{systemDrive}'}} WHERE AssocClass=Win32_LogicalDiskToPartition");
                
                foreach (var partition in searcher.Get())
                {
                    using var diskSearcher = new ManagementObjectSearcher(
                        $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
                    
                    foreach (var disk in diskSearcher.Get())
                    {
                        var serial = disk["SerialNumber"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(serial))
                        {
                            return serial;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        private static string GetMacAddress()
        {
            try
            {
                // WMI query for physical adapters
                using var searcher = new ManagementObjectSearcher(
                    "SELECT MACAddress FROM Win32_NetworkAdapter WHERE PhysicalAdapter=True AND MACAddress IS NOT NULL");
                
                foreach (var obj in searcher.Get())
                {
                    var mac = obj["MACAddress"]?.ToString()?.Trim();
                    // Skips an all-zero MAC and strips the colons, so a 17-character colon form
                    // becomes 12 hex characters.
                    if (!string.IsNullOrEmpty(mac) && mac != "00:00:00:00:00:00")
                    {
                        return mac.Replace(":", ""); // Remove colons for consistent format
                    }
                }
            }
            catch { }
            return null;
        }

        private static string ComputeHardwareId(string input)
        {
            using var sha256 = SHA256.Create();
            byte[] bytes = Encoding.UTF8.GetBytes(input);
            byte[] hash = sha256.ComputeHash(bytes);
            // BitConverter gives uppercase hex pairs joined by dashes, and removing the dashes
            // leaves 64 characters. Only the first 16 are kept, grouped as XXXX-XXXX-XXXX-XXXX,
            // which is 19 characters.
            string fullHash = BitConverter.ToString(hash).Replace("-", "");
            
            // Return first 16 chars (4 groups of 4) for readability
            return string.Join("-", new[] { 
                fullHash.Substring(0, 4), 
                fullHash.Substring(4, 4), 
                fullHash.Substring(8, 4), 
                fullHash.Substring(12, 4) 
            });
        }
    }
}
