/*
 * Defines the data-contract shapes for reporting devices plugged into ports. An IOPortData holds
 * an array of PortDeviceInfo snapshots, each snapshot has a timestamp and a list of PortInfo, and
 * each PortInfo lists InsertDeviceInfo entries. Only members marked DataMember take part in data
 * contract serialization, under the lowercase names given. Each class has a default constructor
 * that sets strings to empty and lists to new empty lists, and a copy constructor that treats a
 * null source like the default.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Evritra.Modern.Plugins.BelreNia.Modules.IOPortModule
{
    /// <summary>
    /// Info of device's basic info class
    /// </summary>
    [DataContract, Serializable]
    public sealed class InsertDeviceInfo
    {
        public InsertDeviceInfo()
        {
            Name = string.Empty;
            Description = string.Empty;
            Type = string.Empty;
            Count = 0;
            DeviceId = string.Empty;
            DeviceDuration = string.Empty;
            // new TimeSpan(0) is zero ticks, the same value as TimeSpan.Zero.
            Duration = new TimeSpan(0);
        }

        //copy constructor
        public InsertDeviceInfo(InsertDeviceInfo orig)
        {
            // A null source yields the same values as the default constructor instead of throwing.
            if (orig == null)
            {
                Name = string.Empty;
                Description = string.Empty;
                Type = string.Empty;
                Count = 0;
                DeviceId = string.Empty;
                DeviceDuration = string.Empty;
                Duration = new TimeSpan(0);
            }
            else
            {
                // Every member copied here is a string, int or TimeSpan, so the new object holds
                // no mutable state in common with orig.
                Name = orig.Name;
                Description = orig.Description;
                Type = orig.Type;
                Count = orig.Count;
                Duration = orig.Duration;
                DeviceId = orig.DeviceId;
                DeviceDuration = orig.DeviceDuration;
            }
        }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "count")]
        public int Count { get; set; }

        /// <summary>
        /// The serialized "duration" comes from this string, not from the TimeSpan Duration below,
        /// so setting Duration alone does not change the serialized output.
        /// </summary>
        [DataMember(Name = "duration")]
        public string DeviceDuration { get; set; }

        /// <summary>
        /// Duration and DeviceId have no DataMember attribute, so data contract serialization
        /// leaves them out.
        /// </summary>
        public TimeSpan Duration { get; set; }
        public string DeviceId { get; set; }
    }

    /// <summary>
    /// Info of port's basic info class
    /// </summary>
    [DataContract, Serializable]
    public sealed class PortInfo
    {
        public PortInfo()
        {
            Port = string.Empty;
            PortDuration = string.Empty;
            Type = string.Empty;
            Count = 0;
            Duration = new TimeSpan(0);
            // new DateTime() equals DateTime.MinValue.
            InsertTime = new DateTime();
            Devicelist = new List<InsertDeviceInfo>();
        }

        //copy constructor
        public PortInfo(PortInfo orig)
        {
            // As in InsertDeviceInfo, a null source gives the default values, including a fresh
            // empty device list.
            if (orig == null)
            {
                Port = string.Empty;
                PortDuration = string.Empty;
                Duration = new TimeSpan(0);
                Count = 0;
                InsertTime = new DateTime();
                Type = string.Empty;
                Devicelist = new List<InsertDeviceInfo>();
            }
            else
            {
                Port = orig.Port;
                Duration = orig.Duration;
                PortDuration = orig.PortDuration;
                Count = orig.Count;
                InsertTime = orig.InsertTime;
                Type = orig.Type;
                // Devicelist is assigned by reference, so the copy and orig share one list, and
                // devices added or removed through either object are seen by both.
                Devicelist = orig.Devicelist;
            }
        }

        [DataMember(Name = "port")]
        public string Port { get; set; }

        [DataMember(Name = "count")]
        public int Count { get; set; }

        [DataMember(Name = "duration")]
        public string PortDuration { get; set; }

        [DataMember(Name = "deviceType")]
        public string Type { get; set; }

        /// <summary>
        /// Order = 1 puts device_list after the members with no Order, which the data contract
        /// serializer writes first in alphabetical order.
        /// </summary>
        [DataMember(Name = "device_list", Order = 1)]
        public List<InsertDeviceInfo> Devicelist { get; set; }

        public TimeSpan Duration { get; set; }
        public DateTime InsertTime { get; set; }
    }

    /// <summary>
    /// Top-level snapshot that pairs a timestamp with the ports seen at that time; its copy
    /// constructor shares Portlist with the source, the same way PortInfo shares Devicelist.
    /// </summary>
    [DataContract, Serializable]
    public sealed class PortDeviceInfo
    {
        public PortDeviceInfo()
        {
            Timestamp = string.Empty;
            Portlist = new List<PortInfo>();
        }

        //copy constructor
        public PortDeviceInfo(PortDeviceInfo orig)
        {
            if (orig == null)
            {
                Timestamp = string.Empty;
                Portlist = new List<PortInfo>();
            }
            else
            {
                Timestamp = orig.Timestamp;
                Portlist = orig.Portlist;
            }
        }

        /// <summary>
        /// Order 0 and 1 make timestamp precede port_list in the serialized output.
        /// </summary>
        [DataMember(Name = "timestamp", Order = 0)]
        public string Timestamp { get; set; }

        [DataMember(Name = "port_list", Order = 1)]
        public List<PortInfo> Portlist { get; set; }
    }

    [DataContract, Serializable]
    internal sealed class IOPortData
    {
        /// <summary>
        /// The only serialized member; it has no initializer, so it stays null until assigned.
        /// </summary>
        [DataMember(Name = "port_info")]
        public PortDeviceInfo[] PortDevices { get; set; }
    }
}
