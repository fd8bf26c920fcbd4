// Stand-in for the DMCore host's utilities (BelreNia.DMCore.Utilities): method logging and the
// data blob that carries an event's text.
using Evritra.Modern.Plugins.BelreNia.DMCore;
using System;
using System.Text;

namespace BelreNia.DMCore.Utilities
{
    public static class SystemUtilities
    {
        public static void LogMethodEntry(DebugLoggingAgent agent, string name)
        {
            agent.Log("Entering " + name);
        }

        public static void LogMethodExit(DebugLoggingAgent agent, string name)
        {
            agent.Log("Leaving " + name);
        }

        /// <summary>
        /// The blob is the Base64 form of the UTF-8 text.
        /// </summary>
        public static string CreateDataBlob(string data)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(data));
        }
    }
}
