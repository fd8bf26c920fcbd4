// Does the DMCore host's part for IOPortModule. It attaches the module to the window
// stand-in, turns each line of standard input into a notification or a report request, and
// detaches the module at the end of input.
using BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration;
using Evritra.Modern.Plugins.BelreNia.Modules.IOPortModule;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Text;
using System.Threading;

namespace IOPortHost
{
    internal static class Program
    {
        private static void Main()
        {
            Win32Events.InvisibleForm form = new Win32Events.InvisibleForm();
            // The name also names the module's data folder, which ModuleBase places under the
            // current directory.
            IOPortProcessor module = new IOPortProcessor("IOPortModule");
            module.SetEventsCallback(form);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Runs of spaces count as one, so a device path cannot contain a space. For
                // example, "device 8000 <path>" gives three words and code 0x8000, since the code
                // is read as hex.
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int code;
                if (words.Length == 3 && words[0] == "device" && int.TryParse(words[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                {
                    form.OnDeviceChange(code, words[2]);
                }
                else if (words.Length > 0 && words[0] == "monitors" && SetMonitors(words))
                {
                    form.OnDisplayChange();
                }
                else if (words.Length == 1 && words[0] == "report")
                {
                    Report(module);
                }
                else
                {
                    Console.WriteLine("Not understood: " + line);
                }
            }
            // Detaching first means no further notifications reach the module while the pool
            // drains.
            module.RemoveEventsCallback(form);
            // The module writes its records on worker threads: they finish before the process ends.
            int workers, maxWorkers, ports;
            do
            {
                Thread.Sleep(50);
                // The loop ends once the available workers equal the maximum, that is, when no
                // pool worker is busy. It always sleeps at least 50 ms first.
                ThreadPool.GetAvailableThreads(out workers, out ports);
                ThreadPool.GetMaxThreads(out maxWorkers, out ports);
            }
            while (workers < maxWorkers);
        }

        /// <summary>
        /// Each word after "monitors" is VideoOutputTechnology:InstanceName; false when one is not.
        /// </summary>
        private static bool SetMonitors(string[] words)
        {
            List<ManagementObject> monitors = new List<ManagementObject>();
            for (int index = 1; index < words.Length; index++)
            {
                // The split stops at the first colon, so an instance name may itself contain
                // colons; "5:DISPLAY\GSM5B7F" gives technology 5.
                string[] parts = words[index].Split(new[] { ':' }, 2);
                uint technology;
                if (parts.Length != 2 || !uint.TryParse(parts[0], out technology))
                {
                    // Returning before SetInstances leaves the previous monitor table in place.
                    return false;
                }
                monitors.Add(new ManagementObject(new Dictionary<string, object>
                {
                    { "VideoOutputTechnology", technology },
                    { "InstanceName", parts[1] }
                }));
            }
            // Replaces the whole table for the class, so a monitor left out is no longer returned
            // by a query.
            ManagementObjectSearcher.SetInstances("WmiMonitorConnectionParams", monitors.ToArray());
            return true;
        }

        private static void Report(IOPortProcessor module)
        {
            DeviceMetricsData metricsData = new DeviceMetricsData();
            // The stub configuration returns a setting for any name. GetDeviceMetricsData records
            // that setting's last transmit date only when the report succeeds, and the returned
            // status is not used here.
            CustomSetting setting = DeviceMetricsSystemConfigAgent.Instance.GetCustomSetting("ReportPortMetrics");
            module.GetDeviceMetricsData(ref metricsData, setting);
            foreach (DeviceMetricsEvent evt in metricsData.Events)
            {
                Console.WriteLine("{0} / {1} / {2}", evt.Category, evt.Subcategory, evt.Name);
                // port_blob is Base64 of UTF-8 text, so both layers are undone to print the
                // report.
                Console.WriteLine(Encoding.UTF8.GetString(Convert.FromBase64String(evt.Attributes["port_blob"])));
            }
        }
    }
}
