/*
 * Classifies drives for scanning in three ways: by path through DriveInfo, by drive letter through
 * WMI to spot external disks, and by listing the roots of one drive type. Failures are caught
 * rather than thrown. Two of the methods log them, while the drive-letter check just returns
 * false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace Optimizer.Utils
{
    public class DriveUtils
    {
        public enum ValidDriveType
        {
            Valid,      //Valid Drive and not CDDrive, Removable, Network Drive
            Invalid,    //Unknown drive type
            Skip        // Other then above two.
        };
        /// <summary>
        /// Classifies the drive holding path. Removable, network, optical and rootless drives give
        /// Skip, and Unknown gives Invalid. Fixed, RAM and any type not listed give Valid, so "C:\"
        /// on a local hard disk gives Valid. A null or empty path, or one DriveInfo rejects (the
        /// error is logged), also gives Skip.
        /// </summary>
        public static ValidDriveType GetValidDriveType(String path)
        {
            if (String.IsNullOrEmpty(path))
                return ValidDriveType.Skip;
            try
            {
                DriveInfo driveInfo = new DriveInfo(path);
                switch (driveInfo.DriveType)
                {
                    case DriveType.NoRootDirectory:
                    case DriveType.Removable:
                    case DriveType.Network:
                    case DriveType.CDRom:
                        return ValidDriveType.Skip;

                    case DriveType.Unknown:
                        return ValidDriveType.Invalid;

                    default:
                        return ValidDriveType.Valid;
                }
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "DriveUtils\nGetValidDriveType");
            }
            return ValidDriveType.Skip;
        }

        /// <summary>
        /// Returns true only when driveLetter names a logical disk on a physical disk whose
        /// MediaType contains "external" or whose InterfaceType contains "usb", compared without
        /// case. Trailing slashes are trimmed first, so "E:\" is compared as "E:", the form
        /// Win32_LogicalDisk.DeviceID uses.
        /// </summary>
        public static bool IsExternalDrive(String driveLetter)
        {
            if (String.IsNullOrEmpty(driveLetter))
                return false;
            try
            {
                driveLetter = driveLetter.TrimEnd('\\', '/');
                // Walks WMI from each physical disk to its partitions and then to their logical
                // disks, running a new query at each level.
                var allDrives = new ManagementObjectSearcher("select DeviceID, MediaType, InterfaceType from Win32_DiskDrive").Get();

                foreach (ManagementObject drive in allDrives)
                {
                    if (drive == null)
                        continue;
                    var partitions =new ManagementObjectSearcher(

                    String.Format("associators of {{Win32_DiskDrive.DeviceID='{0}'}} where AssocClass=Win32_DiskDriveToDiskPartition",
                        drive["DeviceID"])).Get();

                    foreach (ManagementObject partition in partitions)
                    {
                        if (partition == null)
                            continue;
                        var logicalDrives = new ManagementObjectSearcher(
                            String.Format("associators of {{Win32_DiskPartition.DeviceID='{0}'}} where AssocClass=Win32_LogicalDiskToPartition",
                                partition["DeviceID"])).Get();

                        foreach (ManagementObject logicalDrive in logicalDrives)
                        {
                            if (logicalDrive == null)
                                continue;
                            // Looks the logical disk up again by Name to get the DeviceID used in
                            // the comparison.
                            var foundDrives = new ManagementObjectSearcher(String.Format(
                                    "select DeviceID from Win32_LogicalDisk where Name = '{0}'",
                                    logicalDrive["Name"])).Get();

                            foreach (ManagementObject location in foundDrives)
                            {
                                if (location == null)
                                    continue;
                                // A null MediaType or InterfaceType reads as empty, so the other one
                                // still decides.
                                if (driveLetter.ToLower().Equals(location["DeviceID"].ToString().ToLower())
                                    && (Convert.ToString(drive["MediaType"]).ToLower().Contains("external")
                                        || Convert.ToString(drive["InterfaceType"]).ToLower().Contains("usb")))
                                {
                                    // The first matching disk ends the whole search.
                                    return true;
                                }
                            }
                        }
                    }
                }
                return false;
            }
            catch
            {
            }
            // Any WMI failure, including a missing DeviceID, ends up here and reports false, the
            // same answer as "not external".
            return false;
        }

        /// <summary>
        /// Collects root names such as "C:\" for drives of exactly the given type. Returns an empty
        /// list when none match. If enumeration fails, the error is logged and the roots gathered
        /// so far are returned.
        /// </summary>
        public static List<string> GetDrivesRoots(DriveType type)
        {
            List<String> validDrives = new List<string>();
            try
            {
                DriveInfo[] allDrives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in allDrives)
                {
                    if (drive.DriveType == type)
                    {
                        validDrives.Add(drive.RootDirectory.Name);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "DriveUtils\nGetDrivesRoots");
            }
            return validDrives;
        }
    }
}
