/*
 * Checks the port usage report end to end and the steps behind it: tallying records per port,
 * pairing arrivals with removals, adding AC time and renaming ports. The report test prepares the
 * mapping file, a battery log and the module's records file before building the module. It then
 * decodes the single event's port_blob and compares the whole JSON. The other tests call the steps
 * directly with records built by Record.
 */
using Evritra.Modern.Plugins.BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration;
using Evritra.Modern.Plugins.BelreNia.Modules.IOPortModule;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace IOPortModule.Tests
{
    /// <summary>
    /// The port usage report and the per-port tally.
    /// </summary>
    public sealed class ReportTests : IClassFixture<WorkingFolder>
    {
        public ReportTests(WorkingFolder folder)
        {
            folder.Enter();
        }

        [Fact]
        public void ReportTotalsEachDayAndPortWithTheAcTime()
        {
            // Dates are relative to today rather than fixed, and the expected JSON is built from
            // the same strings.
            string day1 = DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd");
            string day2 = DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd");
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // Only the receiver is mapped, so the other USB devices come out with name,
            // description and type unknown.
            File.WriteAllText("USB_Mapping.csv", "VID_046D&PID_C52B,Receiver,Unifying receiver,Mouse\n");
            Directory.CreateDirectory(@"C:\ProgramData\Evritra\Power Manager");
            // 00:00:01 to 00:30:01 gives today's DC-in entry, with duration 00:30:00 and count 2.
            // It keeps the battery parser's hh:mm:ss form, while port durations have four fields,
            // days first.
            File.WriteAllLines(@"C:\ProgramData\Evritra\Power Manager/battery.PWM", new[]
            {
                "[" + today + "]", "00:00:01 5,1,0,0,0,0,0,0,0,0", "00:30:01 0,2,1,0,0,0,0,0,0,0"
            });
            Directory.CreateDirectory("IOPortModule");
            // Port 3 arrives at 23:50 and leaves at 00:20, and its 30 minutes are reported under
            // the second day. HDMI and LAN records carry the ports NA-HDMI and NA-Lan, which the
            // report shows as NA.
            File.WriteAllLines(WorkingFolder.RecordsFile, new[]
            {
                day1 + "T10:00:00,1,2,USB,VID_046D&PID_C52B", day1 + "T10:10:00,0,2,USB,VID_046D&PID_C52B",
                day1 + "T11:00:00,1,4,USB,VID_0781&PID_5567", day1 + "T11:00:30,0,4,USB,VID_0781&PID_5567",
                day1 + "T23:50:00,1,3,USB,VID_0781&PID_5567", day2 + "T00:20:00,0,3,USB,VID_0781&PID_5567",
                day2 + @"T09:00:00,1,NA-HDMI,HDMI,DISPLAY\GSM5B7F", day2 + @"T10:00:00,0,NA-HDMI,HDMI,DISPLAY\GSM5B7F",
                day2 + "T12:00:00,1,NA-Lan,Lan,Ethernet", day2 + "T12:05:00,0,NA-Lan,Lan,Ethernet"
            });
            IOPortProcessor module = new IOPortProcessor("IOPortModule");
            DeviceMetricsData metricsData = new DeviceMetricsData();

            Assert.True(module.GetDeviceMetricsData(ref metricsData, DeviceMetricsSystemConfigAgent.Instance.GetCustomSetting("ReportPortMetrics")));

            // All days go into one event.
            DeviceMetricsEvent evt = Assert.Single(metricsData.Events);
            Assert.Equal(new[] { "Hardware", "PortUsage", "port_info" }, new[] { evt.Category, evt.Subcategory, evt.Name });
            // Days come in date order. HDMI and LAN devices get an empty description and type
            // rather than unknown, and the doubled backslash in the name is JSON's escape for one.
            Assert.Equal("{\"port_info\":[{\"timestamp\":\"" + day1 + "\",\"port_list\":[" +
                "{\"count\":1,\"deviceType\":\"USB\",\"duration\":\"00:00:10:00\",\"port\":\"2\",\"device_list\":[{\"count\":1,\"description\":\"Unifying receiver\",\"duration\":\"00:00:10:00\",\"name\":\"Receiver\",\"type\":\"Mouse\"}]}," +
                "{\"count\":1,\"deviceType\":\"USB\",\"duration\":\"00:00:00:30\",\"port\":\"4\",\"device_list\":[{\"count\":1,\"description\":\"unknown\",\"duration\":\"00:00:00:30\",\"name\":\"unknown\",\"type\":\"unknown\"}]}]}," +
                "{\"timestamp\":\"" + day2 + "\",\"port_list\":[" +
                "{\"count\":1,\"deviceType\":\"USB\",\"duration\":\"00:00:30:00\",\"port\":\"3\",\"device_list\":[{\"count\":1,\"description\":\"unknown\",\"duration\":\"00:00:30:00\",\"name\":\"unknown\",\"type\":\"unknown\"}]}," +
                "{\"count\":1,\"deviceType\":\"HDMI\",\"duration\":\"00:01:00:00\",\"port\":\"NA\",\"device_list\":[{\"count\":1,\"description\":\"\",\"duration\":\"00:01:00:00\",\"name\":\"DISPLAY\\\\GSM5B7F\",\"type\":\"\"}]}," +
                "{\"count\":1,\"deviceType\":\"Lan\",\"duration\":\"00:00:05:00\",\"port\":\"NA\",\"device_list\":[{\"count\":1,\"description\":\"\",\"duration\":\"00:00:05:00\",\"name\":\"Ethernet\",\"type\":\"\"}]}]}," +
                "{\"timestamp\":\"" + today + "\",\"port_list\":[{\"count\":2,\"deviceType\":\"DC-in\",\"duration\":\"00:30:00\",\"port\":\"NA\",\"device_list\":[]}]}]}",
                Encoding.UTF8.GetString(Convert.FromBase64String(evt.Attributes["port_blob"])));
            // No Port_Activity.txt is left in the data folder after a successful report.
            Assert.False(File.Exists("IOPortModule/Port_Activity.txt"));
        }

        [Fact]
        public void TallyStartsFromAnEmptyListAndDropsEmptyEntries()
        {
            IOPortProcessor module = new IOPortProcessor("IOPortModule");
            // A null tally gives null rather than a new list.
            Assert.Null(module.GetPortFromList(Record("2026-12-01T10:00:00", "1", "2", "USB"), null));
            List<PortInfo> tally = new List<PortInfo>();
            tally = module.GetPortFromList(Record("2026-12-01T10:00:00", "1", "2", "USB"), tally);
            tally = module.GetPortFromList(Record("2026-12-01T10:10:00", "0", "2", "USB"), tally);
            // The removal on port 5 has no arrival. It does not appear after
            // doFileterNullDuration, and port 2 keeps count 1 and ten minutes.
            tally = module.GetPortFromList(Record("2026-12-01T10:20:00", "0", "5", "USB"), tally);

            List<PortDeviceInfo> days = module.doFileterNullDuration(new Dictionary<string, List<PortInfo>> { { "2026-12-01", tally } });

            PortDeviceInfo day = Assert.Single(days);
            Assert.Equal("2026-12-01", day.Timestamp);
            PortInfo port = Assert.Single(day.Portlist);
            Assert.Equal(new object[] { "2", 1, "00:00:10:00" }, new object[] { port.Port, port.Count, port.PortDuration });
        }

        [Fact]
        public void MergePairsTheLatestUsbArrivalAndTheFirstLanArrival()
        {
            IOPortProcessor module = new IOPortProcessor("IOPortModule");
            // For USB, the two arrivals at 10:05 and 10:00 pair with the 10:10 removal through the
            // latest one, giving five minutes.
            List<InsertDeviceInfo> usb = module.GetMergeUSBInfo(new List<PortRecord>
            {
                Record("2026-12-01T10:05:00", "1", "2", "USB"), Record("2026-12-01T10:00:00", "1", "2", "USB"), Record("2026-12-01T10:10:00", "0", "2", "USB")
            });
            // For LAN the first arrival, 10:00, is paired, giving ten minutes.
            List<InsertDeviceInfo> lan = module.GetMergeUSBInfo(new List<PortRecord>
            {
                Record("2026-12-01T10:00:00", "1", "NA-Lan", "Lan"), Record("2026-12-01T10:05:00", "1", "NA-Lan", "Lan"), Record("2026-12-01T10:10:00", "0", "NA-Lan", "Lan")
            });

            Assert.Equal("00:00:05:00", Assert.Single(usb).DeviceDuration);
            Assert.Equal("00:00:10:00", Assert.Single(lan).DeviceDuration);
            // An arrival without a removal gives null.
            Assert.Null(module.GetMergeUSBInfo(new List<PortRecord> { Record("2026-12-01T10:00:00", "1", "2", "USB") }));
        }

        [Fact]
        public void AcTimeJoinsItsDayAndNaPortsCollapse()
        {
            IOPortProcessor module = new IOPortProcessor("IOPortModule");
            List<PortDeviceInfo> days = new List<PortDeviceInfo>
            {
                new PortDeviceInfo { Timestamp = "2026-12-01", Portlist = { new PortInfo { Port = "NA-Lan" }, new PortInfo { Port = "2" } } }
            };

            // The day's AC time is appended as a DC-in entry with the battery count and duration.
            module.CombineBatteryAndPortData(new Dictionary<string, BatteryPortData> { { "2026-12-01", new BatteryPortData { duration = "01:00:00", nCount = 2 } } }, ref days);
            // Ports that are not numbers, NA-Lan and the appended entry's, become NA, while 2
            // stays.
            module.ChangeNoNumberPortNameToNA(ref days);

            PortDeviceInfo day = Assert.Single(days);
            Assert.Equal(new[] { "NA", "2", "NA" }, day.Portlist.Select(port => port.Port));
            Assert.Equal(new object[] { "DC-in", 2, "01:00:00" }, new object[] { day.Portlist[2].Type, day.Portlist[2].Count, day.Portlist[2].PortDuration });
        }

        private static PortRecord Record(string timestamp, string action, string port, string type)
        {
            // Every record shares one device ID, so only timestamp, action, port and type vary.
            return new PortRecord { timestamp = timestamp, action = action, port = port, type = type, deviceID = "VID_046D&PID_C52B" };
        }
    }
}
