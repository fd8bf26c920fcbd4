/*
 * Declares enumerations for battery event triggers, battery charge status, and whether the machine
 * runs on AC or DC power.
 */
namespace Evritra.Modern.Plugins.BelreNia.Modules.IOPortModule
{
    public enum BatteryEvent
    {
        Auto,
        Login,
        Logoff,
        Suspend,
        Resume,
        ACDCChange
    }
    public enum ChargeStatus
    {
        NoActivity,
        Charging,
        Discharging
    }
    public enum PowerMode
    {
        AC,
        DC
    }
}
