/*
 * Returns an identifier for the machine. It uses the string stored in the registry under "CID"
 * when that string is not blank, and otherwise builds a SHA-1 hex digest from the WMI serial
 * numbers of the baseboard, BIOS and operating system. The built value is not stored here, so each
 * call that finds no stored value queries WMI again. A failed registry read is logged and treated
 * as no value, while a failed build is logged and rethrown.
 */
using Launcher.Implement.Log;
using Launcher.Luancher.Registry;
using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace launcher
{
    public class DeviceId
    {
        public static string GetDeviceUniqueIdentifier()
        {
            // 保存したものがあれば採用する
            string savedId = GetDeviceUniqueIdentifier_Saved();
            // A stored value that is only whitespace counts as missing and leads to building a new
            // identifier.
            if (!String.IsNullOrWhiteSpace(savedId)) return savedId;
            // 過去の互換性も考え、保存したものがなければ現状のマザーボード等のシリアル番号を元に作成する
            return GetDeviceUniqueIdentifier_Create();
        }

        private static string GetDeviceUniqueIdentifier_Saved()
        {
            try
            {
                return RegistryHelper.Core.GetString("CID");
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "GetDeviceUniqueIdentifier_Saved", 35);
            }
            // An empty string makes the caller fall back to building the identifier from hardware
            // serials.
            return string.Empty;
        }

        private static string GetDeviceUniqueIdentifier_Create()
        {
            string deviceUniqueIdentifier = string.Empty;
            // Get a SHA1 hash of "boardSerial + biosSerial + OSSerial"
            string uid = string.Empty;
            try
            {
                string board = string.Empty;
                using (ManagementObjectSearcher service = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard"))
                {
                    // If the query returns several instances, their serials are joined in
                    // enumeration order, and a null serial adds nothing.
                    foreach (ManagementBaseObject obj in service.Get())
                    {
                        board += (string)obj.Properties["SerialNumber"].Value ?? string.Empty;
                    }
                }

                string bios = string.Empty;
                using (ManagementObjectSearcher service = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS"))
                {
                    foreach (ManagementBaseObject obj in service.Get())
                    {
                        bios += (string)obj.Properties["SerialNumber"].Value ?? string.Empty;
                    }
                }

                string os = string.Empty;
                using (ManagementObjectSearcher service = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementBaseObject obj in service.Get())
                    {
                        os += (string)obj.Properties["SerialNumber"].Value ?? string.Empty;
                    }
                }

                // The three parts are joined without separators, so different splits that give the
                // same combined string produce the same identifier.
                uid = board + bios + os;
                using (SHA1 sha1 = SHA1.Create())
                {
                    // A 20-byte hash becomes 40 lowercase hex characters because "x2" pads each
                    // byte, for example 0x0A becomes "0a". Even when all serials are empty, the
                    // result is a full 40-character hash.
                    deviceUniqueIdentifier = string.Join("", sha1.ComputeHash(Encoding.UTF8.GetBytes(uid)).Select(b => b.ToString("x2")));
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "GetDeviceUniqueIdentifier_Create", 80);
                // A query or the hashing failed: the caller gets the error, not an empty identifier.
                throw;
            }

            return deviceUniqueIdentifier;
        }
    }
}
