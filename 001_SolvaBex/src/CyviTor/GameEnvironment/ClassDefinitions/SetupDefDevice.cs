/*
 * Holds one device entry as plain public fields, with no behavior of its own.
 */
using static CalnoNor.DeviceHandler;
using CalnoNor;
using CyviTor.DataSubscription;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using MessagePack;
using static LibUsbDotNet.UsbDevice;
using CyviTor.DeviceCommunication;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.DeviceEndpoint;
using System.Collections.Concurrent;
using Microsoft.Extensions.ObjectPool;
using System.Buffers;
using System.Collections.Immutable;
using CommunityToolkit.HighPerformance.Buffers;
using CyviTor.GameEnvironment.ClassDefinitions;
using CalnoNor.EndpointNetworking;
using MessagePack.Resolvers;
using System.Reflection.PortableExecutable;

namespace CyviTor.GameEnvironment.ClassDefinitions
{
    public class SetupDefDevice
    {
        public string name;
        public DeviceType type;
        public uint id;
        public uint parentDeviceID;
        public bool remoteConnectionNeeded;
        /// <summary>
        /// New entries start enabled unless set otherwise.
        /// </summary>
        public bool enabled = true;
        public string originalIdentifierString; //e.g. IP or USB path

        /// <summary>
        /// Both dictionaries start empty rather than null, so callers can add to them straight
        /// away.
        /// </summary>
        public Dictionary<string, string> settingsStorage = new Dictionary<string, string>();
        public Dictionary<string, string> delayedRemoteSettingStorage = new Dictionary<string, string>();
    }
}
