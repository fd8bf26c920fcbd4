// Stand-in for the DMCore host's USB mapping utility (BelreNia.DMCore.USB): parses device interface
// paths, reads the device's Service value from the registry, and looks device keys up in
// USB_Mapping.csv in the working folder.
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;

namespace BelreNia.DMCore.USB
{
    /// <summary>
    /// The parts of a path such as \\?\USB#VID_046D&amp;PID_C52B#5&amp;2A9F3C1&amp;0&amp;2#{guid}:
    /// vid 0x046D, pid 0xC52B and the instance part 5&amp;2A9F3C1&amp;0&amp;2.
    /// </summary>
    public sealed class USBDeviceInstancePathInfo
    {
        public int vid;
        public int pid;
        public string pnpDeviceID = string.Empty;

        public USBDeviceInstancePathInfo(string path)
        {
            string[] parts = path.Split('#');
            for (int index = 0; index < parts.Length; index++)
            {
                if (parts[index].IndexOf("VID_", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    vid = ReadHex(parts[index], "VID_");
                    pid = ReadHex(parts[index], "PID_");
                    if (index + 1 < parts.Length)
                    {
                        pnpDeviceID = parts[index + 1];
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// The hex digits after the marker, or 0 when there are none.
        /// </summary>
        private static int ReadHex(string part, string marker)
        {
            int start = part.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (start == -1)
            {
                return 0;
            }
            start += marker.Length;
            int end = start;
            while (end < part.Length && Uri.IsHexDigit(part[end]))
            {
                end++;
            }
            return end > start ? int.Parse(part.Substring(start, end - start), NumberStyles.HexNumber) : 0;
        }
    }

    public sealed class USBDeviceInfo
    {
        public string Name = string.Empty;
        public string Description = string.Empty;
        public string Type = string.Empty;
    }

    public sealed class USBMappingUtility
    {
        private const string EnumUSBKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\USB\";
        private const string MappingDataFile = "USB_Mapping.csv";

        public static readonly USBMappingUtility Instance = new USBMappingUtility();

        /// <summary>
        /// For example VID_046D&amp;PID_C52B.
        /// </summary>
        public static string GetKeyName(int vid, int pid, string pnpDeviceID)
        {
            return string.Format("VID_{0:X4}&PID_{1:X4}", vid, pid);
        }

        /// <summary>
        /// The device's key under Enum\USB, for example VID_046D&amp;PID_C52B\5&amp;2A9F3C1&amp;0&amp;2.
        /// </summary>
        public static string GetKeyPath(int vid, int pid, string pnpDeviceID)
        {
            return GetKeyName(vid, pid, pnpDeviceID) + @"\" + pnpDeviceID;
        }

        public static string GetDeviceServiceField(string path)
        {
            object service = Registry.GetValue(EnumUSBKey + path, "Service", null);
            return service != null ? service.ToString() : string.Empty;
        }

        /// <summary>
        /// Each line of the mapping file is key,name,description,type. Null when the file or the
        /// key is missing.
        /// </summary>
        public USBDeviceInfo GetUSBDetailsFromMappingFile(string keyName)
        {
            string mappingFile = Path.Combine(Directory.GetCurrentDirectory(), MappingDataFile);
            if (!File.Exists(mappingFile))
            {
                return null;
            }
            foreach (string line in File.ReadAllLines(mappingFile))
            {
                string[] fields = line.Split(',');
                if (fields.Length >= 4 && fields[0] == keyName)
                {
                    return new USBDeviceInfo { Name = fields[1], Description = fields[2], Type = fields[3] };
                }
            }
            return null;
        }
    }
}
