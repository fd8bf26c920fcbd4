using BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.Modules.IOPortModule;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using Xunit;

namespace IOPortModule.Tests
{
    /// <summary>
    /// Notifications from the window, and the LAN state, written as records.
    /// </summary>
    public sealed class ActivityTests : IClassFixture<WorkingFolder>
    {
        private const string Receiver = @"\\?\USB#VID_046D&PID_C52B#5&2A9F3C1&0&2#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
        private const string Keyboard = @"\\?\USB#VID_046D&PID_C534#5&2A9F3C1&0&4#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
        private const string Stick = @"\\?\USB#VID_0781&PID_5567#4C530001231120115142#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
        private const string Hub = @"\\?\USB#VID_05E3&PID_0610#5&1A2B3C&0&1#{f18a0e88-c30c-11d0-8815-00a0c906bed8}";

        private readonly Win32Events.InvisibleForm form = new Win32Events.InvisibleForm();
        private readonly IOPortProcessor module;

        public ActivityTests(WorkingFolder folder)
        {
            // Enter comes before the module is built, since ModuleBase fixes its data folder from
            // the current directory in its constructor.
            folder.Enter();
            module = new IOPortProcessor("IOPortModule");
            module.SetEventsCallback(form);
        }

        [Fact]
        public void UsbArrivalAndRemovalAreRecorded()
        {
            // Port 2 matches the last field of the instance part 5&2A9F3C1&0&2, as port 4 does for
            // the keyboard. 0x8000 writes action 1 and 0x8004 writes action 0.
            form.OnDeviceChange(0x8000, Receiver);
            WorkingFolder.WaitForRecord(",1,2,USB,VID_046D&PID_C52B");
            form.OnDeviceChange(0x8004, Receiver);
            WorkingFolder.WaitForRecord(",0,2,USB,VID_046D&PID_C52B");
        }

        [Fact]
        public void PortComesFromLocationInformationWhenThePathHasNone()
        {
            // The stick's instance part has no & fields, so the port comes from
            // LocationInformation: Port_#0003 gives 3.
            WorkingFolder.SetDeviceValue(@"VID_0781&PID_5567\4C530001231120115142", "LocationInformation", "Port_#0003.Hub_#0001");
            form.OnDeviceChange(0x8000, Stick);
            WorkingFolder.WaitForRecord(",1,3,USB,VID_0781&PID_5567");

            WorkingFolder.SetDeviceValue(@"VID_0781&PID_5567\NOMARKER", "LocationInformation", "Hub_#0001.Port_0003");
            // Without the Port_# marker, or with non-digits after it, the result is empty.
            Assert.Equal(string.Empty, IOPortProcessor.GetPortNumberFromLocation(@"VID_0781&PID_5567\NOMARKER"));
            WorkingFolder.SetDeviceValue(@"VID_0781&PID_5567\NOTANUMBER", "LocationInformation", "Port_#00x3.Hub_#0001");
            Assert.Equal(string.Empty, IOPortProcessor.GetPortNumberFromLocation(@"VID_0781&PID_5567\NOTANUMBER"));
        }

        [Fact]
        public void HubsRepeatsBlankPathsAndOtherCodesWriteNothing()
        {
            // The hub's Service value excludes it and the repeated arrival adds nothing. The blank
            // path and code 0x8001 write nothing, so only one arrival and one removal of the
            // receiver remain.
            WorkingFolder.SetDeviceValue(@"VID_05E3&PID_0610\5&1A2B3C&0&1", "Service", "USBHUB3");
            form.OnDeviceChange(0x8000, Hub);
            form.OnDeviceChange(0x8000, Receiver);
            form.OnDeviceChange(0x8000, Receiver);
            form.OnDeviceChange(0x8000, " ");
            form.OnDeviceChange(0x8001, Keyboard);
            form.OnDeviceChange(0x8004, Receiver);

            WorkingFolder.WaitForRecord(",0,2,USB,VID_046D&PID_C52B");
            List<string> records = WorkingFolder.RecordsAfterAWhile();
            // RecordsAfterAWhile gives records without their timestamps, as this exact comparison
            // shows; sorting puts the removal first.
            Assert.Equal(new[] { ",0,2,USB,VID_046D&PID_C52B", ",1,2,USB,VID_046D&PID_C52B" },
                records.Where(record => record.Contains(",USB,")).OrderBy(record => record));
        }

        [Fact]
        public void MonitorChangesAreRecorded()
        {
            // Technology 5 is written as NA-HDMI with type HDMI, and 10 as NA-Display with type
            // External Display Port.
            SetMonitors(new Dictionary<uint, string> { { 5, @"DISPLAY\GSM5B7F\4&1A2B&0&UID256_0" }, { 10, @"DISPLAY\DEL40F2\4&1A2B&0&UID260_0" } });
            form.OnDisplayChange();
            WorkingFolder.WaitForRecord(@",1,NA-HDMI,HDMI,DISPLAY\GSM5B7F\4&1A2B&0&UID256_0");
            WorkingFolder.WaitForRecord(@",1,NA-Display,External Display Port,DISPLAY\DEL40F2\4&1A2B&0&UID260_0");
            form.OnDisplayChange();
            SetMonitors(new Dictionary<uint, string>());
            form.OnDisplayChange();

            WorkingFolder.WaitForRecord(@",0,NA-HDMI,HDMI,DISPLAY\GSM5B7F\4&1A2B&0&UID256_0");
            WorkingFolder.WaitForRecord(@",0,NA-Display,External Display Port,DISPLAY\DEL40F2\4&1A2B&0&UID260_0");
            List<string> records = WorkingFolder.RecordsAfterAWhile();
            // Two arrivals and two removals: the second notification with an unchanged table adds
            // nothing.
            Assert.Equal(4, records.Count(record => record.Contains(",NA-HDMI,") || record.Contains(",NA-Display,")));
        }

        [Fact]
        public void LanStateIsRecordedOnConstruction()
        {
            NetworkInterface ethernet = NetworkInterface.GetAllNetworkInterfaces()
                .First(ni => ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet);
            // The LAN record is written when the module is constructed, with 1 when the first
            // Ethernet interface is up.
            WorkingFolder.WaitForRecord((ethernet.OperationalStatus == OperationalStatus.Up ? ",1" : ",0") + ",NA-Lan,Lan,Ethernet");
        }

        [Fact]
        public void DetachedModuleRecordsNothing()
        {
            module.RemoveEventsCallback(form);
            SetMonitors(new Dictionary<uint, string> { { 5, @"DISPLAY\GSM5B7F\4&1A2B&0&UID256_0" } });
            form.OnDeviceChange(0x8000, Receiver);
            form.OnDisplayChange();

            module.SetEventsCallback(form);
            form.OnDeviceChange(0x8000, Keyboard);
            WorkingFolder.WaitForRecord(",1,4,USB,VID_046D&PID_C534");
            List<string> records = WorkingFolder.RecordsAfterAWhile();
            // Notifications while detached leave no record; NA-Lan records from construction are
            // filtered out.
            Assert.Equal(new[] { ",1,4,USB,VID_046D&PID_C534" }, records.Where(record => !record.Contains(",NA-Lan,")));
        }

        private static void SetMonitors(Dictionary<uint, string> monitors)
        {
            // Fills the same table as the example host; keying by technology allows only one
            // monitor per technology here.
            ManagementObjectSearcher.SetInstances("WmiMonitorConnectionParams", monitors.Select(monitor =>
                new ManagementObject(new Dictionary<string, object>
                {
                    { "VideoOutputTechnology", monitor.Key },
                    { "InstanceName", monitor.Value }
                })).ToArray());
        }
    }
}
