/*
 * Holds five string properties describing one port entry (port, timestamp, action, type, device
 * ID), with no validation; each starts as null.
 */
namespace Evritra.Modern.Plugins.BelreNia.Modules.IOPortModule
{
    public sealed class PortRecord
    {
        public string port
        {
            get;
            set;
        }

        public string timestamp
        {
            get;
            set;
        }

        public string action
        {
            get;
            set;
        }

        public string type
        {
            get;
            set;
        }

        public string deviceID
        {
            get;
            set;
        }
    }
}
