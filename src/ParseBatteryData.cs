/*
 * Reads power log files matching *.PWM from a fixed folder and works out, for each day from a
 * start time onward, the total time between records while power mode is not DC, plus a count of
 * AC/DC change events. GetBatteryData chains three steps: LogFilesExist gathers raw lines from
 * every file, ParseRecordDataByEachDay turns them into timestamped records grouped by day, and
 * ParseBatteryPortData totals each day. Log files are read as bracketed day header lines followed
 * by comma-separated record lines. A step that finds nothing returns null, and each later step
 * passes null through, so callers can receive null.
 */
using Evritra.Modern.Utilities.Services.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using static Evritra.Modern.Utilities.Services.Logging.Logger;

namespace Evritra.Modern.Plugins.BelreNia.Modules.IOPortModule
{
    public sealed class ParseBatteryData
    {
        private const string BatteryLogsLocation = @"C:\ProgramData\Evritra\Power Manager";
        private const string BatteryLogFileSuffix = "*.PWM";

        public ParseBatteryData()
        {
        }

        /// <summary>
        /// strTime needs at least ten leading characters holding the day in the same text form as
        /// the log headers, followed by the time in the form records use; the first ten select file
        /// sections and the whole string filters records by time.
        /// </summary>
        public Dictionary<string, BatteryPortData> GetBatteryData(string strTime)
        {
            return ParseBatteryPortData(ParseRecordDataByEachDay(LogFilesExist(strTime), strTime));
        }

        /// <summary>
        /// Appends to reads every line in a section whose header is at or after format, reading the
        /// file from start to end; lines before the first header are never added. Any exception is
        /// logged and swallowed, so a failing file leaves in reads the lines added before the
        /// failure and the next file is still read.
        /// </summary>
        private void ReadRelateData(string fileName, string format, ref List<string> reads)
        {
            try
            {
                // FileShare.ReadWrite lets the file be opened even while another process holds it
                // open for writing.
                using (StreamReader sr = new StreamReader(new FileStream(fileName, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite)))
                {
                    string line;
                    bool write = false;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // A line of at least 12 characters starting with '[' is treated as a
                        // header, matching the length of a bracketed ten-character day; each
                        // header turns writing on or off for the lines that follow it, based on a
                        // culture-aware text comparison with format.
                        if (line.Length >= 12 && line.Substring(0, 1) == "[")
                        {
                            if (string.Compare(line, format) >= 0)
                            {
                                write = true;
                            }
                            else
                            {
                                write = false;
                            }
                        }
                        if (write)
                        {
                            // Header lines are added too, because write is already set for them;
                            // ParseRecordDataByEachDay needs them to know which day each record
                            // belongs to.
                            reads.Add(line);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "Exception in {0}, throw {1}", "ReadRelateData", ex.Message);
            }
        }


        /// <summary>
        /// Walks the records in list order, keeping lastTime as the start of an open interval
        /// (MinValue means none). A DC record closes any open interval and opens none. A non-DC
        /// ACDCChange opens an interval and increments nCount, discarding any interval already
        /// open. Any other non-DC event adds the time since lastTime and reopens at its own time,
        /// except Logoff, which closes. Example: 08:00 ACDCChange, 08:30 other event, 09:00 DC
        /// gives 00:30 + 00:30 = "01:00:00" and raises nCount by one.
        /// </summary>
        private string GetDurationFromList(List<BatteryPortData> par, ref int nCount)
        {
            TimeSpan total = new TimeSpan(0);
            DateTime lastTime = DateTime.MinValue;
            try
            {
                foreach (BatteryPortData l in par)
                {
                    DateTime nowtime = Convert.ToDateTime(l.timestamp);
                    // The DC test comes before the event test, so an ACDCChange record in DC mode
                    // is neither counted nor used to open an interval.
                    if (l.powerMode == PowerMode.DC)
                    {
                        if (lastTime != DateTime.MinValue)
                        {
                            total = total + (nowtime - lastTime);
                            lastTime = DateTime.MinValue;
                        }
                        continue;
                    }

                    if (l.batteryEvent == BatteryEvent.ACDCChange)
                    {
                        lastTime = nowtime;
                        nCount += 1;
                    }
                    else
                    {
                        if (lastTime != DateTime.MinValue)
                        {
                            total = total + (nowtime - lastTime);
                        }
                        lastTime = nowtime;
                        if (l.batteryEvent == BatteryEvent.Logoff)
                        {
                            lastTime = DateTime.MinValue;
                        }
                    }
                }
            }
            catch (FormatException ex)
            {
                Logger.Log(LogSeverity.Error, "Exception in {0}, throw {1}", "GetDurationFromList", ex.Message);
            }

            // A zero or negative total, including a day where no interval was ever closed, returns
            // empty, and ParseBatteryPortData then leaves that day out.
            if (total.TotalSeconds > 0)
            {
                return total.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds one BatteryPortData per day holding only duration and nCount. nCount starts at 1,
        /// so a day with two ACDCChange events reports 3. Days with no records or an empty duration
        /// are skipped, so the result can be an empty dictionary rather than null.
        /// </summary>
        private Dictionary<string, BatteryPortData> ParseBatteryPortData(Dictionary<string, List<BatteryPortData>> par)
        {
            if (par == null || par.Count <= 0)
            {
                return null;
            }

            Dictionary<string, BatteryPortData> list = new Dictionary<string, BatteryPortData>();
            foreach (KeyValuePair<string, List<BatteryPortData>> entry in par)
            {
                if (entry.Value != null && entry.Value.Count > 0)
                {
                    int nCount = 1;
                    string duration = GetDurationFromList(entry.Value, ref nCount);
                    if (!string.IsNullOrEmpty(duration))
                    {
                        BatteryPortData child = new BatteryPortData() { duration = duration, nCount = nCount };
                        list.Add(entry.Key, child);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Headers set the current day from the ten characters after '['; record lines seen before
        /// any header are ignored. A record needs at least ten comma-separated fields: the first
        /// eight characters of field 0 are the time, field 1 is the charge status and field 2 the
        /// power mode. Records whose day and time sort before strTime as text are dropped.
        /// </summary>
        private Dictionary<string, List<BatteryPortData>> ParseRecordDataByEachDay(List<string> logs, string strTime)
        {
            if (logs == null || logs.Count <= 0)
            {
                return null;
            }

            Dictionary<string, List<BatteryPortData>> alllist = new Dictionary<string, List<BatteryPortData>>();
            string strday = null;
            foreach (string strPortData in logs)
            {
                // Lines shorter than 12 characters are skipped, whether header or record.
                if (string.IsNullOrEmpty(strPortData) || strPortData.Length < 12)
                {
                    continue;
                }

                if (strPortData.Substring(0, 1) == "[")
                {
                    strday = strPortData.Substring(1, 10);
                }
                else if (!string.IsNullOrEmpty(strday))
                {
                    string[] arrayLog = strPortData.Split(',');
                    if (arrayLog.Length >= 10)
                    {
                        try
                        {
                            // The timestamp is built as day + "T" + time and compared with strTime
                            // as text, so strTime must use the same layout for records on the
                            // start day to be filtered by time of day.
                            if (string.Compare(strday + "T" + arrayLog[0].Substring(0, 8), strTime) < 0)
                            {
                                continue;
                            }
                            BatteryPortData re = new BatteryPortData();
                            re.timestamp = strday + "T" + arrayLog[0].Substring(0, 8);
                            // The event code is the single character at index 9, so only codes
                            // 0 to 9 can be read. A cast does not reject undefined numbers.
                            re.batteryEvent = (BatteryEvent)Convert.ToInt32(arrayLog[0].Substring(9, 1));
                            re.chargeStatus = (ChargeStatus)Convert.ToInt32(arrayLog[1]);
                            re.powerMode = (PowerMode)Convert.ToInt32(arrayLog[2]);

                            // Records are grouped under their day string in the order read, so one
                            // day's records from several files end up in one list in file order.
                            if (alllist.ContainsKey(strday))
                            {
                                alllist[strday].Add(re);
                            }
                            else
                            {
                                List<BatteryPortData> onelist = new List<BatteryPortData>();
                                onelist.Add(re);
                                alllist.Add(strday, onelist);
                            }
                        }
                        catch (ArgumentOutOfRangeException ex)
                        {
                            Logger.Log(LogSeverity.Error, "Exception in {0}, throw {1}", "ParseRecordData", ex.Message);
                        }
                        catch (ArgumentException ex)
                        {
                            Logger.Log(LogSeverity.Error, "Exception in {0}, throw {1}", "ParseRecordData", ex.Message);
                        }
                        catch (FormatException ex)
                        {
                            Logger.Log(LogSeverity.Error, "Exception in {0}, throw {1}", "ParseRecordData", ex.Message);
                        }
                    }
                }
            }
            return alllist;
        }


        /// <summary>
        /// Returns lines from all *.PWM files at or after the day of start, concatenated in the
        /// order Directory.GetFiles returns the paths, which is not guaranteed to be sorted.
        /// Returns null when the folder is missing, holds no matching files, or start has fewer
        /// than ten characters, since the Substring call then throws and is caught here.
        /// </summary>
        public List<string> LogFilesExist(string start)
        {
            try
            {
                if (Directory.Exists(BatteryLogsLocation))
                {
                    string[] logs = Directory.GetFiles(BatteryLogsLocation, BatteryLogFileSuffix);
                    if (logs.Length > 0)
                    {
                        List<string> reads = new List<string>();
                        // The filter is the first ten characters of start wrapped in brackets, the
                        // same form as a header line.
                        string relate = string.Format("[{0}]", start.Substring(0, 10));//eg: [2017-07-01]
                        foreach (string logpath in logs)
                        {
                            this.ReadRelateData(logpath, relate, ref reads);
                        }
                        return reads;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "Exception in {0}, throw is {1}", "LogFilesExist", ex.Message);
            }
            return null;
        }
    }
}
