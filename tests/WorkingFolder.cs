using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Every test class changes the process's working folder, so the classes take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IOPortModule.Tests
{
    /// <summary>
    /// A test class's own temporary working folder, which holds the module's data, the mapping
    /// file and the Power Manager folder.
    /// </summary>
    public sealed class WorkingFolder : IDisposable
    {
        public const string RecordsFile = "IOPortModule/Port_Activity.csv";

        private readonly string path = Path.Combine(Path.GetTempPath(), "IOPortModule.Tests." + Guid.NewGuid().ToString("N"));

        static WorkingFolder()
        {
            // Mono reads the machine registry's folder once a process, at the first access.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "IOPortModule.Tests.Registry." + Guid.NewGuid().ToString("N")));
        }

        public WorkingFolder()
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Makes this the working folder, without the records of an earlier test.
        /// </summary>
        public void Enter()
        {
            Directory.SetCurrentDirectory(path);
            if (Directory.Exists("IOPortModule"))
            {
                Directory.Delete("IOPortModule", true);
            }
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(path, true);
        }

        public static void SetDeviceValue(string keyPath, string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\" + keyPath))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Waits until a record reads "timestamp" + record, and returns every record then, each
        /// without its timestamp.
        /// </summary>
        public static List<string> WaitForRecord(string record)
        {
            Stopwatch watch = Stopwatch.StartNew();
            List<string> records = ReadRecords();
            while (!records.Contains(record))
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "No record " + record + " in " + string.Join(" | ", records));
                Thread.Sleep(20);
                records = ReadRecords();
            }
            return records;
        }

        /// <summary>
        /// A notification that must write nothing leaves no record to wait for: its task gets half
        /// a second to write one before the records are read.
        /// </summary>
        public static List<string> RecordsAfterAWhile()
        {
            Thread.Sleep(500);
            return ReadRecords();
        }

        private static List<string> ReadRecords()
        {
            if (!File.Exists(RecordsFile))
            {
                return new List<string>();
            }
            using (StreamReader reader = new StreamReader(new FileStream(RecordsFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line =>
                    {
                        DateTime.ParseExact(line.Substring(0, 19), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                        return line.Substring(19);
                    }).ToList();
            }
        }
    }
}
