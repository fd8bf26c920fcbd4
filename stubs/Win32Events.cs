// Stand-in for the DMCore host's notification window and JSON serializer (BelreNia.DMCore). The host
// side calls OnDeviceChange and OnDisplayChange where the real window receives the device-change and
// display-change messages.
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace BelreNia.DMCore
{
    public static class Win32Events
    {
        public sealed class InvisibleForm
        {
            private Action<int, string> portCallback;
            private Action hdmiCallback;

            /// <summary>
            /// Null detaches the callback.
            /// </summary>
            public void SetPortCallback(Action<int, string> callback)
            {
                portCallback = callback;
            }

            public void SetHDMICallback(Action callback)
            {
                hdmiCallback = callback;
            }

            /// <summary>
            /// A device notification: the event code and the device interface path.
            /// </summary>
            public void OnDeviceChange(int deviceEventValue, string deviceDataName)
            {
                Action<int, string> callback = portCallback;
                if (callback != null)
                {
                    callback(deviceEventValue, deviceDataName);
                }
            }

            public void OnDisplayChange()
            {
                Action callback = hdmiCallback;
                if (callback != null)
                {
                    callback();
                }
            }
        }
    }

    public static class Serializers
    {
        public static class JsonSerializer
        {
            public static string Serialize(object value)
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(value.GetType());
                using (MemoryStream stream = new MemoryStream())
                {
                    serializer.WriteObject(stream, value);
                    return Encoding.UTF8.GetString(stream.ToArray());
                }
            }
        }
    }
}
