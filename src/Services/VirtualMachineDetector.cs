/*
 * Reports whether the program seems to run inside a virtual machine by looking for known
 * hypervisor names in WMI data for the BIOS, computer system and disk drives, in service names,
 * and in driver file names under the system drivers folder. Matching is a substring test on
 * lowercased text. IsVirtualMachine gives a yes or no, while GetVmType runs the same checks in the
 * same order and returns a label for the first hit. Each check swallows its own errors as no
 * match, so a failed WMI query reads as not a VM.
 */
using System;
using System.IO;
using System.Linq;

namespace DalsaLix.Services
{
    public static class VirtualMachineDetector
    {
        /// <summary>
        /// Entries are already lowercase because only the inspected text is lowered before the
        /// substring test; a short entry such as "xen" matches any value that contains it.
        /// </summary>
        private static readonly string[] VmIndicators = {
            "vmware", "virtualbox", "virtual machine", "vbox", "qemu", "kvm", "xen",
            "hyper-v", "microsoft virtual", "parallels", "bochs", "innotek", "oracle vm",
            "bhyve", "amazon ec2", "google compute"
        };

        /// <summary>
        /// Used for both service names and driver file names; mixed-case entries such as
        /// "VBoxService" still match because each entry is lowered before comparison.
        /// </summary>
        private static readonly string[] VmDrivers = {
            "vboxguest", "vboxmouse", "vboxsf", "vboxvideo", // VirtualBox
            "vmci", "vmhgfs", "vmmemctl", "vmmouse", "vmrawdsk", "vmtools", "vmxnet", "vmx_svga", "vmware", // VMware
            "VBoxService", "VBoxTray", // VirtualBox services
            "vmtoolsd", "vmwaretray", "vmwareuser", // VMware services
            "xenservice", "xensvc" // Xen
        };

        public static bool IsVirtualMachine()
        {
            try
            {
                // The || chain stops at the first check that reports a match, so later queries and
                // the driver file scan run only when the earlier checks find nothing.
                return CheckBiosInfo() ||
                       CheckComputerSystem() ||
                       CheckDiskDrive() ||
                       CheckVmServices() ||
                       CheckVmDriverFiles();
            }
            catch
            {
                return false;
            }
        }

        public static string? GetVmType()
        {
            try
            {
                var biosInfo = CheckBiosInfoDetails();
                if (biosInfo != null) return biosInfo;

                var computerInfo = CheckComputerSystemDetails();
                if (computerInfo != null) return computerInfo;

                var diskInfo = CheckDiskDriveDetails();
                if (diskInfo != null) return diskInfo;

                // The service and driver checks return only a bool, so the label cannot name which
                // entry matched.
                if (CheckVmServices()) return "VM Services Detected";

                if (CheckVmDriverFiles()) return "VM Drivers Detected";
            }
            catch { }

            return null;
        }

        private static bool CheckBiosInfo()
        {
            return CheckBiosInfoDetails() != null;
        }

        private static string? CheckBiosInfoDetails()
        {
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_BIOS");
                // Within one BIOS record each indicator is tried against manufacturer, version and
                // serial before the next indicator, so the label names the field hit by the
                // earliest listed indicator.
                foreach (System.Management.ManagementBaseObject obj in searcher.Get())
                {
                    // Null WMI properties become empty strings, which contain no indicator.
                    string manufacturer = obj["Manufacturer"]?.ToString()?.ToLower() ?? "";
                    string version = obj["SMBIOSBIOSVersion"]?.ToString()?.ToLower() ?? "";
                    string serial = obj["SerialNumber"]?.ToString()?.ToLower() ?? "";

                    foreach (string vmIndicator in VmIndicators)
                    {
                        if (manufacturer.Contains(vmIndicator)) return $"BIOS Manufacturer: {manufacturer}";
                        if (version.Contains(vmIndicator)) return $"BIOS Version: {version}";
                        if (serial.Contains(vmIndicator)) return $"BIOS Serial: {serial}";
                    }
                }
            }
            catch { }

            return null;
        }

        private static bool CheckComputerSystem()
        {
            return CheckComputerSystemDetails() != null;
        }

        private static string? CheckComputerSystemDetails()
        {
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
                foreach (System.Management.ManagementBaseObject obj in searcher.Get())
                {
                    string manufacturer = obj["Manufacturer"]?.ToString()?.ToLower() ?? "";
                    string model = obj["Model"]?.ToString()?.ToLower() ?? "";

                    foreach (string vmIndicator in VmIndicators)
                    {
                        if (manufacturer.Contains(vmIndicator)) return $"System Manufacturer: {manufacturer}";
                        if (model.Contains(vmIndicator)) return $"System Model: {model}";
                    }
                }
            }
            catch { }

            return null;
        }

        private static bool CheckDiskDrive()
        {
            return CheckDiskDriveDetails() != null;
        }

        private static string? CheckDiskDriveDetails()
        {
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                foreach (System.Management.ManagementBaseObject obj in searcher.Get())
                {
                    string model = obj["Model"]?.ToString()?.ToLower() ?? "";
                    string caption = obj["Caption"]?.ToString()?.ToLower() ?? "";

                    foreach (string vmIndicator in VmIndicators)
                    {
                        if (model.Contains(vmIndicator)) return $"Disk Model: {model}";
                        if (caption.Contains(vmIndicator)) return $"Disk Caption: {caption}";
                    }
                }
            }
            catch { }

            return null;
        }

        private static bool CheckVmServices()
        {
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_Service");
                foreach (System.Management.ManagementBaseObject obj in searcher.Get())
                {
                    string name = obj["Name"]?.ToString()?.ToLower() ?? "";

                    // A substring test, so any service whose name merely contains a listed driver
                    // name, such as one containing "vmtoolsd", counts as a hit.
                    if (VmDrivers.Any(driver => name.Contains(driver.ToLower())))
                        return true;
                }
            }
            catch { }

            return false;
        }

        private static bool CheckVmDriverFiles()
        {
            try
            {
                string systemPath = Environment.GetFolderPath(Environment.SpecialFolder.System);

                string driversPath = Path.Combine(systemPath, "drivers");
                if (!Directory.Exists(driversPath)) return false;

                // Only the top level of the drivers folder is listed, since no recursive search
                // option is passed.
                var driverFiles = Directory.GetFiles(driversPath, "*.sys")
                    .Select(f => Path.GetFileNameWithoutExtension(f).ToLower());

                // Select and Any are lazy, so the scan stops at the first file whose name contains
                // a listed driver name.
                return driverFiles.Any(f => VmDrivers.Any(driver => f.Contains(driver.ToLower())));
            }
            catch { }

            return false;
        }
    }
}
