namespace Evritra.Modern.Plugins.BelreNia.Modules.IOPortModule
{
    /// <summary>
    /// Holds one parsed log record, or a per-day summary where only duration and nCount are set.
    /// </summary>
    public sealed class BatteryPortData
    {
        public string timestamp = string.Empty;

        public BatteryEvent batteryEvent { get; set; }

        public ChargeStatus chargeStatus { get; set; }

        public PowerMode powerMode { get; set; }

        /// <summary>
        /// AC adapter plug in the total time
        /// </summary>
        public string duration = string.Empty;

        /// <summary>
        /// record count
        /// </summary>
        public int nCount;
    }
}
