/*
 * Holds numeric event codes and a sequentially laid out structure so that device-change broadcasts
 * coming from native code can be matched against known values and marshaled into managed fields.
 * The class itself carries no behavior or state.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Evritra.Modern.Plugins.BelreNia.Modules.IOPortModule
{
    /// <summary>
    /// Contains the device event notification values and the broadcast structure
    /// </summary>
    internal sealed class DeviceNotification
    {
        #region Constants

        public const Int32 DeviceArrival = 0x8000;
        public const Int32 DeviceRemoveComplete = 0x8004;
        public const Int32 DeviceChange = 0x219;

        #endregion

        #region Nested type: DevBroadcastDeviceinterface

        /// <summary>
        /// Sequential layout maps unmanaged bytes onto these fields in declaration order, so
        /// reordering, inserting or removing a field changes which bytes each field receives.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DevBroadcastDeviceinterface
        {
            internal Int32 Size;
            internal Int32 DeviceType;
            internal Int32 Reserved;
            internal Guid ClassGuid;

            /// <summary>
            /// Name is marshaled as an inline fixed buffer of 255 characters, and CharSet.Auto
            /// decides the character width, so the struct's unmanaged size depends on the
            /// marshaling character set.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            internal string Name;
        }

        #endregion
    }
}
