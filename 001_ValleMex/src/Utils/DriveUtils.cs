/*
 * Classifies drives for other code. GetValidDriveType sorts a path's drive into Valid, Invalid or
 * Skip; IsExternalDrive asks WMI whether a drive letter sits on an external or USB disk;
 * GetDrivesRoots lists the root folders of one drive type. Each method catches failures and falls
 * back to Skip, false, or the roots gathered so far instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Management;

namespace ValleMex.Utils
{
    public class DriveUtils
    {
        public enum ValidDriveType { Valid, Invalid, Skip };
        /// <summary>
        /// Empty input and removable, network, optical or rootless drives give Skip; Unknown gives
        /// Invalid; every other type, such as Fixed or Ram, gives Valid.
        /// </summary>
        public static ValidDriveType GetValidDriveType(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return ValidDriveType.Skip;
            }

            try
            {
                // DriveInfo accepts a letter or a root path such as "C:\". A name it cannot parse
                // throws, which is logged, and the method then returns Skip.
                DriveInfo drive = new DriveInfo(path);
                switch (drive.DriveType)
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
            catch (Exception exc)
            {
                Logger.Report_Error(exc, "DriveUtils\nGetValidDriveType");
            }
            return ValidDriveType.Skip;
        }

        /// <summary>
        /// Walks WMI from each physical disk to its partitions, then to their logical disks, and
        /// finally looks up each logical disk by name. It returns true when the given drive lies on
        /// a disk whose media type mentions "external" or whose interface mentions "usb".
        /// </summary>
        public static bool IsExternalDrive(string driveLetter)
        {
            if (string.IsNullOrEmpty(driveLetter))
            {
                return false;
            }
            try
            {
                // Trailing slashes are removed, so a root such as "E:\" becomes "E:", the form
                // Win32_LogicalDisk uses for DeviceID.
                driveLetter = driveLetter.TrimEnd(new char[] { '\\', '/' });
                var physicalDevices = new ManagementObjectSearcher(@"select DeviceID, MediaType, InterfaceType from Win32_DiskDrive").Get();
                foreach (ManagementObject physicalDevice in physicalDevices)
                {
                    if (physicalDevice != null)
                    {
                        var partitions = new ManagementObjectSearcher(string.Format("associators of {{Win32_DiskDrive.DeviceID='{0}'}} where AssocClass=Win32_DiskDriveToDiskPartition", physicalDevice["DeviceID"])).Get();
                        foreach (ManagementObject partition in partitions)
                        {
                            if (partition != null)
                            {
                                var logicalDrives = new ManagementObjectSearcher(string.Format("associators of {{Win32_DiskPartition.DeviceID='{0}'}} where AssocClass=Win32_LogicalDiskToPartition", partition["DeviceID"])).Get();
                                foreach (ManagementObject logicalDrive in logicalDrives)
                                {
                                    if (logicalDrive != null)
                                    {
                                        var drives = new ManagementObjectSearcher(string.Format("select DeviceID from Win32_LogicalDisk where Name = '{0}'", logicalDrive["Name"])).Get();
                                        foreach (ManagementObject drive in drives)
                                        {
                                            if (drive != null)
                                            {
                                                // Comparison is case-insensitive; a null DeviceID
                                                // throws, is swallowed below and yields false; a
                                                // null MediaType or InterfaceType reads as empty.
                                                if (driveLetter.ToLower().Equals(drive["DeviceID"].ToString().ToLower()))
                                                {
                                                    // The physical disk's properties decide the answer,
                                                    // not the logical drive's. For example,
                                                    // InterfaceType "USB" lowercases to "usb" and
                                                    // matches.
                                                    if (Convert.ToString(physicalDevice["MediaType"]).ToLower().Contains("external") || Convert.ToString(physicalDevice["InterfaceType"]).ToLower().Contains("usb"))
                                                    {
                                                        return true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                }
            }
            catch
            {}
            // Also reached when no disk matches the letter or when any WMI query throws.
            return false;
        }

        /// <summary>
        /// Returns root names such as "C:\" for drives of exactly the given type. If enumeration
        /// throws, the error is logged and the roots collected so far are returned.
        /// </summary>
        public static List<string> GetDrivesRoots(DriveType type)
        {
            List<string> roots = new List<string>();
            try
            {
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in drives)
                {
                    if (drive.DriveType == type)
                    {
                        roots.Add(drive.RootDirectory.Name);
                    }
                }
            }catch(Exception exc)
            {
                Logger.Report_Error(exc, "DriveUtils\nGetDrivesRoots");
            }
            return roots;
        }
    }
}
