/*
 * Records port connect and disconnect events as five-field comma-separated lines (timestamp,
 * action, port, type, device ID) and turns them into a daily usage report. USB arrivals and
 * removals come in through LogPortActivity, HDMI and DisplayPort changes through a WMI scan in
 * LogHDMIActivity, and Ethernet link changes through NetworkChange events; each of these writes
 * its line through WriteNewRecord. ReportActivityData runs the report only when
 * RenameIntermediateDataFile succeeds. It loads the processing file, buckets records by day and
 * then by port, and pairs each removal with a preceding arrival to get per-device counts and
 * connected time. It then appends per-day DC-in battery entries, collapses "NA" port names and
 * serializes everything into one metrics event. The processing file is deleted afterwards whether
 * or not the report succeeded.
 */
using Evritra.Modern.Plugins.BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration;
using Evritra.Modern.Utilities.Services.Logging;
using BelreNia.DMCore;
using BelreNia.DMCore.USB;
using BelreNia.DMCore.Utilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Evritra.Modern.Plugins.BelreNia.Modules.IOPortModule
{
    /// <summary>
    /// Construction computes both data file paths, records the current Ethernet state as a baseline
    /// and subscribes to address changes, so LAN records start before any report is requested.
    /// </summary>
    public sealed class IOPortProcessor : ModuleBase
    {
        /// <summary>
        /// These match the Win32 WM_DEVICECHANGE codes DBT_DEVICEARRIVAL and
        /// DBT_DEVICEREMOVECOMPLETE; any other event value reaching RecordPortActivityAsync is
        /// logged and produces no record.
        /// </summary>
        private const int DeviceArrival = 0x8000;
        private const int DeviceRemoveComplete = 0x8004;

        /// <summary>
        /// These hold the last known HDMI and DisplayPort connection state. A record is written
        /// only when a WMI scan finds a different state, and starting at false means the first scan
        /// that sees a monitor logs an arrival.
        /// </summary>
        private volatile bool bPluginHdmi = false;
        private volatile bool bPluginDisplay = false;
        /// <summary>
        /// Together with lastDeviceName, this lets LogPortActivity drop a notification that repeats
        /// the previous event value and device name.
        /// </summary>
        private int lastDeviceValue;
        /// <summary>
        /// This is set while a LAN scan task runs, so a call to RecordLanPortStatus that arrives
        /// meanwhile returns without scanning.
        /// </summary>
        private volatile bool bStartScan = false;
        private string mInstanceNameHDMI = string.Empty;
        private string mInstanceNameDisplay = string.Empty;
        /// <summary>
        /// This starts as Unknown so that the first Up or Down state seen is always recorded; after
        /// that, only a change of state writes a line.
        /// </summary>
        private volatile OperationalStatus mCurrentOperationalStatus = OperationalStatus.Unknown;

        public IOPortProcessor(string moduleName)
            : base(moduleName, false)
        {
            // Both files live in userDataFolder. LoadRawData reads the processing file, and
            // ReportActivityData deletes it after every report attempt.
            intermediateDataFile = Path.Combine(userDataFolder, IOPortProcessorConstants.IntermediateDataFile);
            processingDataFile = Path.Combine(userDataFolder, IOPortProcessorConstants.ProcessingDataFile);
            // Scanning once here records the link state present at startup, so a later disconnect
            // has an arrival to pair with.
            RecordLanPortStatus();
            NetworkChange.NetworkAddressChanged += NetworkChangedHandler;
        }

        public override void SetEventsCallback(Win32Events.InvisibleForm form)
        {
            // The hidden form calls LogPortActivity with a device event value and device name, and
            // calls LogHDMIActivity on display changes; RemoveEventsCallback clears both by
            // passing null.
            form.SetPortCallback(LogPortActivity);
            form.SetHDMICallback(LogHDMIActivity);
        }

        public override void RemoveEventsCallback(Win32Events.InvisibleForm form)
        {
            form.SetPortCallback(null);
            form.SetHDMICallback(null);
        }

        /// <summary> Look at current network if ethernet adapter and status.</summary>
        private void NetworkChangedHandler(object sender, EventArgs e)
        {
            RecordLanPortStatus();
        }
        /// <summary> Look at current network if ethernet adapter and status.</summary>
        private void RecordLanPortStatus()
        {
            // The scan runs on a pool thread, so the network-change handler and the constructor
            // return at once.
            Task.Run(() =>
           {
               if (bStartScan)
               {
                   return;
               }
               bStartScan = true;
               try
               {
                   NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();
                   foreach (NetworkInterface ni in nis)
                   {
                       // Only the first Ethernet adapter in enumeration order is examined, because
                       // the break after this block ends the loop whatever that adapter's state
                       // is.
                       if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                       {
                           // Only Up and Down are recorded; states such as Dormant or Testing are
                           // ignored. A state equal to the last recorded one writes nothing, so
                           // repeated address changes do not duplicate lines.
                           if ((ni.OperationalStatus == OperationalStatus.Down || ni.OperationalStatus == OperationalStatus.Up) && ni.OperationalStatus != mCurrentOperationalStatus)
                           {
                               mCurrentOperationalStatus = ni.OperationalStatus;
                               // The line carries "1" for up or "0" for down, port "NA-Lan", type
                               // "Lan" and device ID "Ethernet", which gives the five fields
                               // LoadRawData expects.
                               string activityrecord = string.Format("{0},{1},{2},{3},{4}",
                                   DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"), mCurrentOperationalStatus == OperationalStatus.Up ? "1" : "0", "NA-Lan", "Lan", "Ethernet");
                               WriteNewRecord(activityrecord);
                           }
                           break;
                       }
                       Thread.Sleep(1);
                   }
               }
               catch (Exception ex)
               {
                   Logger.Log(Logger.LogSeverity.Error, "Exception Occurred in RecordLanPortStatus, error: " + ex.Message);
               }
               // The flag is cleared after the catch, so a scan that threw does not block later
               // scans.
               bStartScan = false;
           });
        }

        /// <summary>
        /// For one port's records, this sorts by timestamp, pairs each removal with the remembered
        /// arrival, and sums count and connected time per device ID. It returns null when fewer
        /// than two records exist, because a single record cannot form a pair.
        /// </summary>
        public List<InsertDeviceInfo> GetMergeUSBInfo(List<PortRecord> list)
        {
            if (list.Count < 2)
            {
                return null;
            }
            // Timestamps use the fixed yyyy-MM-ddTHH:mm:ss form, so string order equals time
            // order. The caller's list is sorted in place.
            list.Sort((x, y) =>
            {
                return string.Compare(x.timestamp, y.timestamp);
            });
            CultureInfo culture = new CultureInfo("en-US");
            string temptimestamp = string.Empty;
            List<InsertDeviceInfo> retVar = new List<InsertDeviceInfo>();
            foreach (var record in list)
            {
                // For most types, a later arrival replaces the remembered time. For Lan, the first
                // arrival since the last pairing is kept. For example, Lan up at 10:00, up again
                // at 10:05 and down at 10:30 gives 30 minutes; USB records with the same times
                // give 25 minutes.
                if (record.action.Equals("1"))
                {
                    if (record.type != "Lan" || string.IsNullOrEmpty(temptimestamp))
                    {
                        temptimestamp = record.timestamp;
                    }
                    continue;
                }
                // Check for a pair of device events- insert followed by device removal
                if (!string.IsNullOrEmpty(temptimestamp) && string.Compare(temptimestamp, record.timestamp) < 0)
                {
                    // We know now that the correct device arrival/removal pairs were found in which the device removal event
                    //      came after the device arrival event.
                    USBDeviceInfo item = null;
                    // NA ports (NA-HDMI, NA-Display, NA-Lan) skip the mapping lookup and use
                    // the deviceID as the name.
                    if (record.port.Contains("NA"))
                    {
                        item = new USBDeviceInfo();
                        item.Name = record.deviceID;
                    }
                    else
                    {
                        // The mapping lookup may return null; the new-device branch below then
                        // fills the name, description and type with "unknown".
                        item = USBMappingUtility.Instance.GetUSBDetailsFromMappingFile(record.deviceID);
                    }
                    // For example, an arrival at 09:15:00 and a removal at 11:45:30 give a
                    // duration of 02:30:30.
                    TimeSpan duration = Convert.ToDateTime(record.timestamp) - Convert.ToDateTime(temptimestamp);
                    bool bMerge = false;
                    if (retVar.Count > 0)
                    {
                        foreach (InsertDeviceInfo deviceInfo in retVar)
                        {
                            // Merging is by device ID alone. A repeat pairing adds to count and
                            // duration, and the name, description and type from the first pairing
                            // are kept.
                            if (deviceInfo.DeviceId == record.deviceID)
                            {
                                bMerge = true;
                                deviceInfo.Count++;
                                deviceInfo.Duration = deviceInfo.Duration + duration;
                                // The "dd" specifier prints whole days with at least two digits,
                                // so 1 day 2 h 3 min 4 s becomes "01:02:03:04".
                                deviceInfo.DeviceDuration = deviceInfo.Duration.ToString("dd\\:hh\\:mm\\:ss", culture);
                                break;
                            }
                        }
                    }
                    if (!bMerge)
                    {
                        InsertDeviceInfo deviceInfo = new InsertDeviceInfo();
                        deviceInfo.DeviceId = record.deviceID;
                        deviceInfo.Count = 1;
                        deviceInfo.Duration = duration;
                        deviceInfo.DeviceDuration = duration.ToString("dd\\:hh\\:mm\\:ss", culture);
                        if (item != null)
                        {
                            deviceInfo.Name = item.Name;
                            deviceInfo.Description = item.Description;
                            deviceInfo.Type = item.Type;
                        }
                        else
                        {
                            deviceInfo.Name = "unknown";
                            deviceInfo.Description = "unknown";
                            deviceInfo.Type = "unknown";
                        }
                        retVar.Add(deviceInfo);
                    }
                    // Clearing the arrival means a second removal in a row finds no arrival and is
                    // ignored.
                    temptimestamp = string.Empty;
                }
            }
            return retVar;
        }
        /// <summary>
        /// This groups records by port name and drops records with an empty device ID. A null or
        /// empty list yields an empty dictionary, never null.
        /// </summary>
        public Dictionary<string, List<PortRecord>> GetPortSortArray(List<PortRecord> list)
        {
            Dictionary<string, List<PortRecord>> Port = new Dictionary<string, List<PortRecord>>();
            if (list != null && list.Count > 0)
            {
                foreach (var value in list)
                {
                    if (!string.IsNullOrEmpty(value.deviceID))
                    {
                        if (Port.ContainsKey(value.port))
                        {
                            Port[value.port].Add(value);
                        }
                        else
                        {
                            List<PortRecord> PortRecordList = new List<PortRecord>();
                            PortRecordList.Add(value);
                            Port.Add(value.port, PortRecordList);
                        }
                    }
                }
            }
            return Port;
        }
        /// <summary>
        /// This builds one day's PortDeviceInfo: group by port, pair arrivals and removals, then
        /// total each port. Ports with no completed pair are left out. It returns null for an empty
        /// list or when no record has a device ID. It may return an object with an empty Portlist,
        /// which GetPortActivityData checks for.
        /// </summary>
        public PortDeviceInfo GetPortInfo(List<PortRecord> list)
        {
            if (list.Count <= 0)
            {
                return null;
            }
            Dictionary<string, List<PortRecord>> Port = GetPortSortArray(list);
            if (Port == null || Port.Count <= 0)
            {
                return null;
            }
            CultureInfo culture = new CultureInfo("en-US");
            PortDeviceInfo retVar = new PortDeviceInfo();
            foreach (KeyValuePair<string, List<PortRecord>> pairPort in Port)
            {
                List<InsertDeviceInfo> listinfo = GetMergeUSBInfo(pairPort.Value);
                if (listinfo != null && listinfo.Count > 0)
                {
                    PortInfo tp = new PortInfo();
                    tp.Devicelist = listinfo;
                    foreach (var value in listinfo)
                    {
                        // Port totals are sums over devices. For example, devices with counts 2
                        // and 1 and durations 30 min and 45 min give count 3 and PortDuration
                        // "00:01:15:00".
                        tp.Count = tp.Count + value.Count;
                        tp.Duration = tp.Duration + value.Duration;
                    }
                    tp.PortDuration = tp.Duration.ToString("dd\\:hh\\:mm\\:ss", culture);
                    // All records in this group share the same port. The type is taken from the
                    // first record that has both fields, and falls back to "unknown" below.
                    foreach (var item in pairPort.Value)
                    {
                        if (!string.IsNullOrEmpty(item.type) && !string.IsNullOrEmpty(item.port))
                        {
                            tp.Type = item.type;
                            tp.Port = item.port;
                            break;
                        }
                    }
                    if (string.IsNullOrEmpty(tp.Type))
                    {
                        tp.Type = "unknown";
                    }
                    retVar.Portlist.Add(tp);
                }
            }
            return retVar;
        }
        /// <summary>
        /// Any port name containing "NA" is replaced by the bare "NA". This covers NA-HDMI,
        /// NA-Display and NA-Lan. The DC-in entries added by AddBatteryData already carry "NA".
        /// </summary>
        public void ChangeNoNumberPortNameToNA(ref List<PortDeviceInfo> par)
        {
            if (par != null && par.Count > 0)
            {
                foreach (var timepoint in par)
                {
                    if (timepoint.Portlist != null && timepoint.Portlist.Count > 0)
                    {
                        foreach (var port in timepoint.Portlist)
                        {
                            if (port.Port.Contains("NA"))
                            {
                                port.Port = "NA";
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// This reads battery data from the last transmit time of the ReportPortMetrics setting, or
        /// from 24 hours ago if no such time is known, and merges it into the day list as DC-in
        /// entries.
        /// </summary>
        public void AddBatteryData(ref List<PortDeviceInfo> par)
        {
            CustomSetting setting = DeviceMetricsSystemConfigAgent.Instance.GetCustomSetting("ReportPortMetrics");
            DateTime lastTime = DateTime.MinValue;
            if (setting != null)
            {
                lastTime = settingsAgent.GetLastTransmitDate(setting.Name);
            }
            string startTime;
            Dictionary<string, BatteryPortData> bat;

            // read for 1 day data:
            DateTime temp = DateTime.Now;

            // The default window starts one day before now; a run at 14:00 reads from 14:00 the
            // previous day.
            temp = temp.AddDays(-1);
            startTime = temp.ToString("yyyy-MM-ddTHH:mm:ss");
            if (lastTime != DateTime.MinValue)
            {
                // A known last transmit time replaces the one-day window entirely, even when it is
                // older than one day.
                startTime = lastTime.ToString("yyyy-MM-ddTHH:mm:ss");
            }
            ParseBatteryData batteryParser = new ParseBatteryData();
            bat = batteryParser.GetBatteryData(startTime);
            CombineBatteryAndPortData(bat, ref par);
        }
        /// <summary>
        /// Each battery day becomes a PortInfo with port "NA" and type "DC-in", carrying the
        /// parser's duration string and count. It is appended to the day whose Timestamp equals the
        /// battery key by exact string comparison; when no day matches, a new day entry is created.
        /// </summary>
        public void CombineBatteryAndPortData(Dictionary<string, BatteryPortData> bat, ref List<PortDeviceInfo> port)
        {
            if (bat != null && bat.Count > 0)
            {
                foreach (var batKey in bat)
                {
                    bool isCombine = false;
                    PortInfo temport = new PortInfo();
                    temport.Port = "NA";
                    temport.PortDuration = batKey.Value.duration;
                    temport.Count = batKey.Value.nCount;
                    temport.Type = "DC-in";
                    foreach (var portDay in port)
                    {
                        if (batKey.Key == portDay.Timestamp)
                        {
                            isCombine = true;
                            portDay.Portlist.Add(temport);
                            break;
                        }
                    }
                    if (!isCombine)
                    {
                        PortDeviceInfo PortSp = new PortDeviceInfo();
                        PortSp.Timestamp = batKey.Key;
                        PortSp.Portlist.Add(temport);
                        port.Add(PortSp);
                    }
                }
            }
        }

        /// <summary>
        /// This returns an empty list unless RenameIntermediateDataFile succeeds. Otherwise it
        /// buckets loaded records by date, keeps only days whose GetPortInfo result has at least
        /// one port, and stamps each day with its date key.
        /// </summary>
        private List<PortDeviceInfo> GetPortActivityData()
        {
            List<PortDeviceInfo> PortList = new List<PortDeviceInfo>();
            if (RenameIntermediateDataFile())
            {
                Dictionary<string, List<PortRecord>> DayMap = new Dictionary<string, List<PortRecord>>();
                Dictionary<string, PortRecord> lastRecord = new Dictionary<string, PortRecord>();
                List<PortRecord> templist = LoadRawData();
                if (templist != null && templist.Count > 0)
                {
                    foreach (var record in templist)
                    {
                        // The first ten characters of a yyyy-MM-ddTHH:mm:ss timestamp are the
                        // date, which becomes the day key.
                        string tempday = record.timestamp.Substring(0, 10);
                        if (DayMap.ContainsKey(tempday))
                        {
                            DayMap[tempday].Add(record);
                        }
                        else
                        {
                            List<PortRecord> dayrecord = new List<PortRecord>();
                            dayrecord.Add(record);
                            DayMap.Add(tempday, dayrecord);
                        }
                        // A removal whose port was last seen arriving on an earlier day takes
                        // that arrival into its own day, so a connection across midnight is still
                        // paired.
                        PortRecord arrival;
                        // For example, an arrival at 23:50 on day one and a removal at 00:20 on
                        // day two copy the arrival into day two, where the sort in GetMergeUSBInfo
                        // puts it ahead of the removal and 30 minutes are counted. The arrival
                        // also stays in day one.
                        if (record.action.Equals("0") && lastRecord.TryGetValue(record.port, out arrival) && arrival.action.Equals("1") && !arrival.timestamp.StartsWith(tempday))
                        {
                            DayMap[tempday].Add(arrival);
                        }
                        // This tracks the most recent record per port, arrival or removal, so only
                        // an arrival directly followed by a removal is carried across days.
                        lastRecord[record.port] = record;
                    }
                }
                if (DayMap != null && DayMap.Count >= 0)
                {
                    foreach (var combine in DayMap)
                    {
                        PortDeviceInfo tempPort = GetPortInfo(combine.Value);
                        if (tempPort != null && tempPort.Portlist.Count > 0)
                        {
                            tempPort.Timestamp = combine.Key;
                            PortList.Add(tempPort);
                        }
                    }
                }
            }
            return PortList;
        }
        /// <summary>
        /// The steps run in order: port data, then battery entries, then NA name collapsing, then
        /// serialization into one event. Any exception is logged and gives false. The finally block
        /// removes the processing file either way.
        /// </summary>
        protected override bool ReportActivityData(ref DeviceMetricsData metricsData, CustomSetting customSetting = null)
        {
            string subName = MethodBase.GetCurrentMethod().Name;
            LogMethodEntry(subName);
            bool status = false;
            try
            {
                List<PortDeviceInfo> retValue = GetPortActivityData();

                // add battery for condition:
                AddBatteryData(ref retValue);
                ChangeNoNumberPortNameToNA(ref retValue);
                // retValue is never null here, so an event is added even when the day list is
                // empty, as long as nothing threw before this point.
                if (retValue != null && retValue.Count >= 0)
                {
                    var ret = new IOPortData { PortDevices = retValue.ToArray() };
                    string json = Serializers.JsonSerializer.Serialize(ret);
                    Dictionary<string, string> eventAttributes = new Dictionary<string, string>();
                    // The JSON passes through SystemUtilities.CreateDataBlob and is stored under
                    // the port_blob attribute of the port_info event.
                    string val = SystemUtilities.CreateDataBlob(json);
                    eventAttributes[IOPortProcessorConstants.PortUsageBlob] = val;

                    DeviceMetricsEvent evt = new DeviceMetricsEvent(IOPortProcessorConstants.Category, IOPortProcessorConstants.Subcategory, IOPortProcessorConstants.PortUsageEventName, eventAttributes);
                    metricsData.Events.Add(evt);
                    metricsData.ReturnCode = 0;
                    status = true;
                }
            }
            catch (Exception evx)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception Occurred in " + subName + ", error: " + evx.Message);
            }
            finally
            {
                DeleteProcessingDataFile();
            }
            LogMethodExit(subName);
            return status;
        }

        /// <summary>
        /// This formats each PortInfo duration, removes entries whose duration or count is zero,
        /// drops days left with no entries, and returns one PortDeviceInfo per remaining day. The
        /// input lists are modified in place.
        /// </summary>
        public List<PortDeviceInfo> doFileterNullDuration(Dictionary<string, List<PortInfo>> data)
        {
            TimeSpan temp = new TimeSpan(0);
            CultureInfo culture = new CultureInfo("en-US");
            Dictionary<string, List<PortInfo>> PortUsage = new Dictionary<string, List<PortInfo>>();
            foreach (var usage in data)
            {
                List<PortInfo> ports = usage.Value;
                for (var index = 0; index < ports.Count; index++)
                {
                    // PortDuration is set before the zero check, so removed entries are formatted
                    // as well.
                    ports[index].PortDuration = ports[index].Duration.ToString("dd\\:hh\\:mm\\:ss", culture);
                    if (ports[index].Duration == temp || ports[index].Count == 0)
                    {
                        ports.Remove(ports[index]);
                        // Stepping back keeps the loop on the element that slid into the removed
                        // slot. Removing b from [a, b, c] at index 1 moves c to index 1, and the
                        // index goes to 0 and then back to 1.
                        index--;
                    }
                }
                if (ports.Count == 0)
                {
                    continue;
                }
                PortUsage[usage.Key] = ports;
            }
            List<PortDeviceInfo> Port = new List<PortDeviceInfo>();
            foreach (var value in PortUsage)
            {
                PortDeviceInfo tempus = new PortDeviceInfo();
                tempus.Portlist = value.Value;
                tempus.Timestamp = value.Key;
                Port.Add(tempus);
            }


            return Port;
        }
        /// <summary>
        /// This keeps a running tally per port. An arrival stores InsertTime; a removal adds one to
        /// the count and adds the time since InsertTime. The matched entry is removed and re-added
        /// at the end, so list order changes on every call. A removal on a port not yet in the list
        /// adds a fresh PortInfo with no Port set.
        /// </summary>
        public List<PortInfo> GetPortFromList(PortRecord item, List<PortInfo> templist)
        {
            if (templist == null)
            {
                // A null list comes back unchanged; an empty list takes its first entry.
                return templist;
            }
            PortInfo temp = new PortInfo();
            bool ishave = false;
            // The loop does not break, so if several entries share the port, the last one matched
            // is used.
            foreach (var k in templist)
            {
                if (k.Port.Equals(item.port))
                {
                    ishave = true;
                    temp = k;
                }
            }
            PortInfo value = new PortInfo();
            DateTime tempInstallTime = new DateTime();
            // If parsing fails, tempInstallTime is left at DateTime.MinValue.
            DateTime.TryParse(item.timestamp, out tempInstallTime);
            if (ishave)
            {
                value = temp;
                templist.Remove(temp);
                if (item.action.Equals("1"))
                {
                    value.InsertTime = tempInstallTime;
                }
                else
                {
                    value.Count++;
                    // For example, an InsertTime of 08:00 and a removal at 08:45 add 45 minutes
                    // and raise the count by one.
                    TimeSpan result = tempInstallTime - value.InsertTime;
                    value.Duration = value.Duration + result;
                }
            }
            else
            {
                if (item.action.Equals("1"))
                {
                    value.Port = item.port;
                    value.InsertTime = tempInstallTime;
                }
            }
            templist.Add(value);

            return templist;
        }
        /// <summary>
        /// This reads the processing file, skips blank lines, and keeps only lines with exactly
        /// five comma-separated fields. A device name containing a comma splits into more fields
        /// and is skipped. A missing file gives an empty list; an exception is logged with error
        /// code 12, and the records read so far are returned.
        /// </summary>
        public List<PortRecord> LoadRawData()
        {
            string funName = MethodBase.GetCurrentMethod().Name;
            SystemUtilities.LogMethodEntry(debugLoggingAgent, funName);
            List<PortRecord> lines = new List<PortRecord>();
            try
            {
                if (File.Exists(processingDataFile))
                {
                    string[] val = File.ReadAllLines(processingDataFile);
                    foreach (string data in val)
                    {
                        if (string.IsNullOrWhiteSpace(data))
                        {
                            continue;
                        }
                        string[] strarray = data.Split(',');
                        if (strarray.Length == 5)
                        {
                            PortRecord pt = new PortRecord();
                            pt.timestamp = strarray[0];
                            pt.action = strarray[1];
                            pt.port = strarray[2];
                            pt.type = strarray[3];
                            pt.deviceID = strarray[4];
                            lines.Add(pt);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + funName + ", error: " + ex.Message);
                errorReportingAgent.LogError((int)IOPortProcessorConstants.ErrorCodes.ExceptionThrownInLoadRawData);
            }
            SystemUtilities.LogMethodExit(debugLoggingAgent, funName);
            return lines;
        }
        public void LogHDMIActivity()
        {
            RecordHDMIActivityAsync();
        }
        /// <summary>
        /// The lock serializes overlapping WMI scans so the connection flags and instance names are
        /// compared and updated by one scan at a time.
        /// </summary>
        private object lockRecordHDMIActivity = new object();
        private Task RecordHDMIActivityAsync()
        {
            string functionName = MethodBase.GetCurrentMethod().Name;
            LogMethodEntry(functionName);
            return Task.Run(() =>
            {
                // Each connected monitor appears in WmiMonitorConnectionParams with a
                // VideoOutputTechnology value. This code treats 5 as HDMI and 10 as external
                // DisplayPort, as the labels it writes show.
                ManagementScope ms = new ManagementScope(@"\\.\ROOT\WMI");
                ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM WmiMonitorConnectionParams");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, objectQuery);
                ManagementObjectCollection moc = null;
                try
                {
                    lock (lockRecordHDMIActivity)
                    {
                        moc = searcher.Get();
                        bool bPluginHdmiTemp = false;
                        bool bPluginDisplayTemp = false;
                        // Any monitor of a kind sets that kind's flag. With several monitors of
                        // the same kind, the last one's InstanceName is kept.
                        foreach (ManagementObject item in moc)
                        {
                            if (item["VideoOutputTechnology"].ToString().Equals("5"))
                            {
                                bPluginHdmiTemp = true;
                                mInstanceNameHDMI = item["InstanceName"].ToString();
                            }
                            else if (item["VideoOutputTechnology"].ToString().Equals("10"))
                            {
                                bPluginDisplayTemp = true;
                                mInstanceNameDisplay = item["InstanceName"].ToString();
                            }
                            Logger.Log(Logger.LogSeverity.Info, string.Format("RecordHDMIActivityAsync VideoOutputTechnology = {0}", item["VideoOutputTechnology"]));
                            item.Dispose();
                        }
                        // This logs the previous state, since the fields are only updated below.
                        Logger.Log(Logger.LogSeverity.Info, string.Format("RecordHDMIActivityAsync bPluginHdmi = {0}, bPluginDisplay = {1}", bPluginHdmi, bPluginDisplay));
                        // The instance name is not cleared when no monitor is found. A disconnect
                        // line therefore carries the same device ID as its arrival, which lets
                        // GetMergeUSBInfo merge the pair.
                        if (bPluginHdmiTemp != bPluginHdmi)
                        {
                            bPluginHdmi = bPluginHdmiTemp;
                            string temp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "," + (bPluginHdmiTemp ? "1" : "0") +
                                        ",NA-HDMI,HDMI," + mInstanceNameHDMI;
                            WriteNewRecord(temp);
                        }
                        if (bPluginDisplayTemp != bPluginDisplay)
                        {
                            bPluginDisplay = bPluginDisplayTemp;
                            string temp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "," + (bPluginDisplayTemp ? "1" : "0") +
                                        ",NA-Display,External Display Port," + mInstanceNameDisplay;
                            WriteNewRecord(temp);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, "Exception Occurred in LogHDMIActivity. error is " + ex.Message);
                }
                finally
                {
                    // The results and the searcher are disposed whether the query succeeded or
                    // threw.
                    if (moc != null)
                        moc.Dispose();
                    if (searcher != null)
                        searcher.Dispose();
                }
                LogMethodExit(functionName);
            });
        }

        /// <summary>
        /// This reads LocationInformation from the registry and takes the digits between "Port_#"
        /// and the first '.'. Parsing them as uint strips leading zeros, so "Port_#0003.Hub_#0001"
        /// gives "3". Any other shape, a '.' before "Port_#", or a FormatException yields an empty
        /// string.
        /// </summary>
        public static string GetPortNumberFromLocation(string path)
        {
            try
            {
                string locationinfo = GetLocationInformationFromRegistry(path);
                if (!string.IsNullOrEmpty(locationinfo))
                {
                    string str = "Port_#";
                    int index = locationinfo.IndexOf(str);
                    int endindex = locationinfo.IndexOf('.');
                    if (index != -1 && endindex != -1)
                    {
                        index = index + str.Length;
                        if (endindex > index)
                        {
                            uint value = Convert.ToUInt32(locationinfo.Substring(index, endindex - index));
                            return value.ToString();
                        }
                    }
                }
            }
            catch (FormatException fe)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception Occurred in GetPortNumberFromLocation. error is " + fe.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// The path is appended under HKLM\SYSTEM\CurrentControlSet\Enum\USB. A missing key or
        /// value yields an empty string, and an ArgumentException is logged and also gives an empty
        /// string.
        /// </summary>
        public static string GetLocationInformationFromRegistry(string path)
        {
            string locationInfoStr = "LocationInformation";
            string HKLM = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\USB\";
            try
            {
                object locationInfo = Registry.GetValue(HKLM + path, locationInfoStr, null);
                if (locationInfo != null)
                {
                    return locationInfo.ToString();
                }
            }
            catch (ArgumentException aex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception Occurred in GetLocationInformationFromRegistry. error is " + aex.Message);
            }
            return string.Empty;
        }
        /// <summary>
        /// Consecutive identical notifications are dropped, such as a second arrival for the same
        /// device name right after the first. Empty names are ignored without updating the stored
        /// last event.
        /// </summary>
        public void LogPortActivity(int deviceEventValue, string deviceDataName)
        {
            if (deviceEventValue == lastDeviceValue && deviceDataName == lastDeviceName)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(deviceDataName))
            {
                return;
            }
            lastDeviceValue = deviceEventValue;
            lastDeviceName = deviceDataName;
            RecordPortActivityAsync(deviceEventValue, deviceDataName);
        }
        private string lastDeviceName = string.Empty;
        /// <summary>
        /// This parses VID, PID and PnP ID from the device name and skips hubs. The port is found
        /// from the name or, failing that, from the registry. A line is written only for arrival or
        /// removal events with nonzero VID and PID and a known port.
        /// </summary>
        private Task RecordPortActivityAsync(int deviceEventValue, string deviceDataName)
        {
            string functionName = MethodBase.GetCurrentMethod().Name;
            LogMethodEntry(functionName);
            return Task.Run(() =>
            {
                try
                {
                    Logger.Log(Logger.LogSeverity.Info, "Activity for Port: " + deviceDataName);
                    DateTime eventTime = DateTime.Now;
                    string portType = "USB";
                    USBDeviceInstancePathInfo info = new USBDeviceInstancePathInfo(deviceDataName);
                    int vid = info.vid;
                    int pid = info.pid;
                    string pnpDeviceId = info.pnpDeviceID;
                    string path = USBMappingUtility.GetKeyPath(vid, pid, pnpDeviceId);
                    string deviceService = USBMappingUtility.GetDeviceServiceField(path);
                    // A device whose Service field contains "HUB" is a hub, and it returns here so
                    // hubs themselves never produce port records.
                    if (!string.IsNullOrEmpty(deviceService) && deviceService.Contains("HUB"))
                    {
                        Logger.Log(Logger.LogSeverity.Info, "Port device server do not contains HUB");
                        return;
                    }
                    // The port parsed from the device name is preferred; the registry location is
                    // the fallback when the name has no usable segment.
                    string portName = GetPort(deviceDataName);
                    if (string.IsNullOrEmpty(portName))
                    {
                        portName = GetPortNumberFromLocation(path);
                    }
                    // This name becomes the record's device ID field, which GetMergeUSBInfo uses
                    // for merging and for the mapping lookup.
                    string deviceName = USBMappingUtility.GetKeyName(vid, pid, pnpDeviceId);
                    Logger.Log(Logger.LogSeverity.Info, string.Format("Port verification conditions: VID: {0}, PID: {1}, Port: {2}, DeviceEventValue: {3}",
                        vid, pid, portName, deviceEventValue));
                    if (vid != 0 && pid != 0 && !string.IsNullOrEmpty(portName))
                    {
                        string activityrecord = string.Empty;
                        switch (deviceEventValue)
                        {
                            case DeviceArrival:
                                // The line has the form timestamp, "1", port number, "USB", device
                                // name; the removal case differs only in carrying "0".
                                activityrecord = eventTime.ToString("yyyy-MM-ddTHH:mm:ss") + ",1," +
                                    portName + "," + portType + "," + deviceName;
                                break;
                            case DeviceRemoveComplete:
                                activityrecord = eventTime.ToString("yyyy-MM-ddTHH:mm:ss") + ",0," +
                                    portName + "," + portType + "," + deviceName;
                                break;
                            default:
                                // We do not care about any other device events
                                Logger.Log(Logger.LogSeverity.Info, string.Format("Port Event of {0} was not handled ", deviceEventValue));
                                break;
                        }

                        if (!string.IsNullOrEmpty(activityrecord))
                        {
                            WriteNewRecord(activityrecord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + functionName + ", error: " + ex.Message);
                    errorReportingAgent.LogError((int)IOPortProcessorConstants.ErrorCodes.ExceptionThrownInLogPortActivity);
                }
                LogMethodExit(functionName);
            });
        }
        /// <summary>
        /// Extracts the port from deviceDataName, the format of data is
        /// {portguid}#{usbroothubguid}#{hubguid}#{portguid}#{deviceguid}{...}#{pid}&amp;{vid}{..}#{port}}. we need this part of data to map
        /// </summary>
        private string GetPort(string dvcname)
        {
            // The port is the fifth '&'-separated segment up to its first '#'. For example,
            // "a&b&c&d&7#x" gives "7". Fewer than five segments, or any exception, gives an empty
            // string.
            string port = string.Empty;
            try
            {
                string[] array = dvcname.Split('&');
                if (array != null && array.Length > 4)
                {
                    string[] array2 = array[4].Split('#');
                    if (array2 != null && array2.Length > 0)
                    {
                        port = array2[0];
                    }
                }
            }
            catch
            {
            }
            return port;
        }
    }


    /// <summary>
    /// Category, Subcategory, PortUsageEventName and PortUsageBlob identify the reported event and
    /// its attribute, and the file names are joined to userDataFolder by the processor.
    /// </summary>
    class IOPortProcessorConstants
    {
        public static readonly string Category = "Hardware";
        public static readonly string Subcategory = "PortUsage";

        public const string Port = "port";
        public const string PortDuration = "duration";
        public const string PortCount = "count";

        public const string IntermediateDataFile = "Port_Activity.csv";
        public const string ProcessingDataFile = "Port_Activity.txt";
        public const string MappingDataFile = "USB_Mapping.csv";

        public const string PortUsageBlob = "port_blob";
        public const string PortUsageEventName = "port_info";

        internal sealed class ConfigFile
        {
            public static readonly string CustomItemName = "PortInfo";
        }

        /// <summary>
        /// These values are cast to int and passed to errorReportingAgent.LogError.
        /// </summary>
        internal enum ErrorCodes
        {
            NotFoundInConfigFile = 1,
            ExceptionThrownInGetDeviceMetricsData = 2,
            ExceptionThrownInReportPortActivity = 3,
            PortDeviceEventNotRecognized = 4,
            ExceptionThrownInGetDeviceID = 5,
            devdataNameIsEmpty = 6,
            devdataNameNotFormattedCorrectly = 7,
            ExceptionThrownInWriteNewRecord = 8,
            ExceptionThrownInLogDeviceData = 9,
            ExceptionThrownInRenamePortDataFile = 10,
            PortLogFileNotPresent = 11,
            ExceptionThrownInLoadRawData = 12,
            ExceptionThrownInLogPortActivity = 13,
            ExceptionThrownInGetPortDetailsFromWMI = 14,
            ExceptionThrownInGetPortDetailsFromMappingFile = 15,
            ExceptionThrownInGetPortDetails = 16,
            DeviceIDWasNullOrEmpty = 17,
            ExceptionThrownInLoadPortMappingFile = 18,
            UnableToCreateMappingFileList = 19,
            Win32_PnPEntityReturnedNoDevices = 20,
            Win32_PortHubReturnedNoDevices = 21,
            Win32_PnPSignedDriverReturnedNoDevices = 22,
            ExceptionThrownInSavePortInformationInMappingFile = 23,
            ExceptionThrownInAddMeasurements = 24,
            ExceptionThrownInAddMeasurementsInnerLoop = 25,
            ExceptionThrownInFindRow = 26,
            ExceptionThrownInExtractDataFromMeasurementTable = 27,
            ExceptionThrownInExtractDataFromMeasurementTableInner = 28,
            ExceptionThrownInGetPortDetailsFromWMIWhileQueryingWin32_PnPEntity = 29,
            ExceptionThrownInGetPortDetailsFromWMIWhileQueryingWin32_PortHub = 30,
            ExceptionThrownInGetPortDetailsFromWMIWhileQueryingWin32_PnPSignedDriver = 31,
        }
    }

}
