// Stand-in for the DMCore host's module contract (Evritra.Modern.Plugins.BelreNia.DMCore): the
// module base class with its data files and agents, and the metrics data handed to the host.
using BelreNia.DMCore;
using BelreNia.DMCore.Utilities;
using Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration;
using Evritra.Modern.Utilities.Services.Logging;
using System;
using System.Collections.Generic;
using System.IO;

namespace Evritra.Modern.Plugins.BelreNia.DMCore
{
    public abstract class ModuleBase
    {
        private readonly object lockDataFile = new object();

        /// <summary>
        /// The module's data folder: the module's name under the working folder.
        /// </summary>
        protected string userDataFolder;
        protected string intermediateDataFile;
        protected string processingDataFile;
        protected SettingsAgent settingsAgent = new SettingsAgent();
        protected DebugLoggingAgent debugLoggingAgent;
        protected ErrorReportingAgent errorReportingAgent = new ErrorReportingAgent();

        protected ModuleBase(string moduleName, bool debugLogging)
        {
            userDataFolder = Path.Combine(Directory.GetCurrentDirectory(), moduleName);
            debugLoggingAgent = new DebugLoggingAgent(debugLogging);
        }

        /// <summary>
        /// The host's request for metrics. After a successful report for a setting, now is
        /// recorded as that setting's last transmit date.
        /// </summary>
        public bool GetDeviceMetricsData(ref DeviceMetricsData metricsData, CustomSetting customSetting = null)
        {
            bool status = ReportActivityData(ref metricsData, customSetting);
            if (status && customSetting != null)
            {
                settingsAgent.SetLastTransmitDate(customSetting.Name, DateTime.Now);
            }
            return status;
        }

        protected abstract bool ReportActivityData(ref DeviceMetricsData metricsData, CustomSetting customSetting = null);

        public virtual void SetEventsCallback(Win32Events.InvisibleForm form)
        {
        }

        public virtual void RemoveEventsCallback(Win32Events.InvisibleForm form)
        {
        }

        /// <summary>
        /// Appends one line to the intermediate file, creating the data folder when needed.
        /// </summary>
        protected void WriteNewRecord(string record)
        {
            lock (lockDataFile)
            {
                Directory.CreateDirectory(userDataFolder);
                File.AppendAllText(intermediateDataFile, record + Environment.NewLine);
            }
        }

        /// <summary>
        /// Moves the intermediate file onto the processing file, and tells whether there is a
        /// processing file to read.
        /// </summary>
        protected bool RenameIntermediateDataFile()
        {
            lock (lockDataFile)
            {
                if (File.Exists(intermediateDataFile))
                {
                    File.Delete(processingDataFile);
                    File.Move(intermediateDataFile, processingDataFile);
                }
                return File.Exists(processingDataFile);
            }
        }

        protected void DeleteProcessingDataFile()
        {
            File.Delete(processingDataFile);
        }

        protected void LogMethodEntry(string name)
        {
            SystemUtilities.LogMethodEntry(debugLoggingAgent, name);
        }

        protected void LogMethodExit(string name)
        {
            SystemUtilities.LogMethodExit(debugLoggingAgent, name);
        }
    }

    public sealed class SettingsAgent
    {
        private readonly Dictionary<string, DateTime> lastTransmitDates = new Dictionary<string, DateTime>();

        public DateTime GetLastTransmitDate(string name)
        {
            lock (lastTransmitDates)
            {
                DateTime date;
                return lastTransmitDates.TryGetValue(name, out date) ? date : DateTime.MinValue;
            }
        }

        internal void SetLastTransmitDate(string name, DateTime date)
        {
            lock (lastTransmitDates)
            {
                lastTransmitDates[name] = date;
            }
        }
    }

    /// <summary>
    /// Writes method entries and exits to the log when the module asked for debug logging.
    /// </summary>
    public sealed class DebugLoggingAgent
    {
        private readonly bool enabled;

        internal DebugLoggingAgent(bool enabled)
        {
            this.enabled = enabled;
        }

        internal void Log(string message)
        {
            if (enabled)
            {
                Logger.Log(Logger.LogSeverity.Info, message);
            }
        }
    }

    public sealed class ErrorReportingAgent
    {
        public void LogError(int errorCode)
        {
            Logger.Log(Logger.LogSeverity.Error, "Module error code {0}", errorCode);
        }
    }

    public sealed class DeviceMetricsData
    {
        public List<DeviceMetricsEvent> Events = new List<DeviceMetricsEvent>();
        public int ReturnCode;
    }

    public sealed class DeviceMetricsEvent
    {
        public DeviceMetricsEvent(string category, string subcategory, string name, Dictionary<string, string> attributes)
        {
            Category = category;
            Subcategory = subcategory;
            Name = name;
            Attributes = attributes;
        }

        public string Category { get; private set; }
        public string Subcategory { get; private set; }
        public string Name { get; private set; }
        public Dictionary<string, string> Attributes { get; private set; }
    }
}

namespace Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration
{
    public sealed class CustomSetting
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// The host's configuration: every custom setting asked for by name is configured.
    /// </summary>
    public sealed class DeviceMetricsSystemConfigAgent
    {
        public static readonly DeviceMetricsSystemConfigAgent Instance = new DeviceMetricsSystemConfigAgent();

        public CustomSetting GetCustomSetting(string name)
        {
            return new CustomSetting { Name = name };
        }
    }
}
