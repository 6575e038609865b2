/*
 * Dispatches developer admin requests by resource name. The resource path without its
 * "devCommands/" prefix picks a command. The query string is parsed as one JSON object whose named
 * fields supply the arguments. A text reply is serialized into the caller's response buffer along
 * with a result code. Device lookups go through the shared game environment handler. Firmware
 * upgrades and network stress tests run on background tasks, so their reply only says the work
 * began. Any other resource is reported as not handled with an empty payload.
 */
using CyviTor;
using CyviTor.AdminSystem;
using CyviTor.GameEnvironment.ClassDefinitions;
using CalnoNor;
using CalnoNor.EndpointNetworking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolvaBex.AdminSystem
{
    public class DevCommand
    {
        /// <summary>
        /// For a recognized command this returns OK or Not_OK, and the reply text and
        /// responsePayloadSize come from SerializeNoGarbage. For any other resource it returns
        /// NotHandled. Query keys contain spaces and must match exactly, for example "Device ID" or
        /// "Skip FW Info Checks".
        /// </summary>
        public static EndpointConnection.EndpointConnectionRequestResult Handle(ReadOnlySpan<char> requestResource, ReadOnlySpan<char> requestQuery, Span<byte> responsePayload, out int responsePayloadSize)
        {
            // Replace removes every occurrence of the prefix, not just a leading one, so
            // "devCommands/getDeviceIdentifier" becomes "getDeviceIdentifier".
            var resName = requestResource.ToString().Replace("devCommands/", "");
            // Each command reads its arguments from this object by key, so the query must be a
            // JSON object.
            var queryObj = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(requestQuery.ToString());

            switch (resName)
            {
                case "getDeviceIdentifier":
                    {
                        // Starts empty, so a request without a previous identifier produces one
                        // that lists only the new device.
                        DeviceIdentifier identifier = new DeviceIdentifier();
                        var existingIdentifierObj = queryObj["Previous identifier"];
                        var existingIdentifierStr = existingIdentifierObj == null ? null : existingIdentifierObj.ToString();
                        // A missing key and an empty string both count as no previous identifier.
                        // Otherwise the parsed identifier is extended, so repeated calls
                        // accumulate devices.
                        if(!string.IsNullOrEmpty(existingIdentifierStr))
                        {
                            identifier = DeviceIdentifier.Parse(queryObj["Previous identifier"]?.ToString());
                        }

                        uint deviceID = (uint)queryObj["Device ID"];
                        // Enum.Parse without ignoreCase is case-sensitive, so the client must send
                        // the exact DeviceType name.
                        DeviceType deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), queryObj["Device type"].ToString());
                        bool neededRF = (bool)queryObj["Needs RF"];
                        // The new device goes after any devices carried over from the previous
                        // identifier, and the whole list is then re-encoded as the reply.
                        identifier.devices.Add(
                        new DeviceIdentifier.DeviceIdentifierDeviceInfo()
                        {
                            deviceID = deviceID,
                            deviceType = deviceType,
                            remoteConnectionNeeded = neededRF
                        });

                        AdminEndpointServer.SerializeNoGarbage(identifier.ToIdentifierString(), responsePayload, out responsePayloadSize);
                        return EndpointConnection.EndpointConnectionRequestResult.OK;
                    }

                case "uploadFirmwareToAllDevices":
                    {
                        var filePath = queryObj["File Path"].ToString();
                        // Strips one pair of surrounding quotes, such as those left when a path is
                        // copied from a shell, so "\"C:\\fw.bin\"" becomes C:\fw.bin. Because of
                        // the length check, a value of exactly two quote characters is left
                        // unchanged.
                        if(filePath.StartsWith("\"") && filePath.EndsWith("\"") && filePath.Length > 2)
                        {
                            filePath = filePath.Substring(1, filePath.Length - 2);
                        }

                        DeviceType deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), queryObj["Device type"].ToString());
                        bool skipFWInfoChecks = (bool)queryObj["Skip FW Info Checks"];
                        var deviceIDFilterStr = queryObj["Device ID filter (CSV)"]?.ToString() ?? "";
                        // An empty or missing filter gives an empty list, which later means no ID
                        // filtering. For example, "3, 7,," becomes [3, 7]. A non-numeric entry
                        // makes uint.Parse throw.
                        var deviceIDFilterList = deviceIDFilterStr.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(p => uint.Parse(p)).ToList();
                        // The file is checked before any device is selected, so a bad path returns
                        // Not_OK without starting anything.
                        if (!System.IO.File.Exists(filePath))
                        {
                            AdminEndpointServer.SerializeNoGarbage("File not found", responsePayload, out responsePayloadSize);
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                        }
                        else
                        {
                            // Chooses only connected devices of the requested type, narrowed to
                            // the filter IDs when any were given. ToList fixes the set now, so the
                            // count in the reply matches the list passed to the upgrade.
                            var devicesOfType = StaticData.gameEnvironmentHandler.GetDevicesByType(deviceType).Where(p => p.Status == GameEnvironmentDevice.DeviceStatus.Connected && (deviceIDFilterList.Count == 0 || deviceIDFilterList.Contains(p.deviceID))).ToList();
                            // The upgrade runs on a thread-pool task that is not awaited. The
                            // request returns at once, and the upgrade's outcome is not part of
                            // this reply.
                            _ = Task.Run(() =>
                            {
                                CalnoNor.MasterAdminClient.DFUUpgrade.DoMultiDFUUpgrade(filePath, skipFWInfoChecks, devicesOfType.Select(p => p.deviceID).ToList(), StaticData.adminServer);
                            });

                            // If no device matches, the reply is still OK and reports a count of
                            // 0.
                            AdminEndpointServer.SerializeNoGarbage($"Firmware upgrade to {devicesOfType.Count} device(s) started", responsePayload, out responsePayloadSize);
                        }
                        return EndpointConnection.EndpointConnectionRequestResult.OK;
                    }

                case "makeDeviceSettingBackup":
                    // Only an integer JSON token is accepted. A string such as "12" is rejected
                    // here with Not_OK before the uint cast below.
                    if (!queryObj.ContainsKey("Device ID") || queryObj["Device ID"].Type != JTokenType.Integer)
                    {
                        AdminEndpointServer.SerializeNoGarbage("Device ID not found", responsePayload, out responsePayloadSize);
                        return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                    }
                    else
                    {
                        var deviceID = (uint)queryObj["Device ID"];
                        if (StaticData.gameEnvironmentHandler.TryGetDeviceByID(deviceID, out var device))
                        {
                            // The reply text and result code follow the bool returned by the role
                            // handler's backup call.
                            var saveRes = device.commonRoleHandler.CreateSettingsBackup();
                            if (saveRes == true)
                            {
                                AdminEndpointServer.SerializeNoGarbage("Settings backup created", responsePayload, out responsePayloadSize);
                                return EndpointConnection.EndpointConnectionRequestResult.OK;
                            }
                            else
                            {
                                AdminEndpointServer.SerializeNoGarbage("Failed to create settings backup", responsePayload, out responsePayloadSize);
                                return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                            }
                        }
                        else
                        {
                            AdminEndpointServer.SerializeNoGarbage("Device not found", responsePayload, out responsePayloadSize);
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                        }
                    }
                case "runNetworkingStressTest":
                    {
                        if (!queryObj.ContainsKey("Device ID") || queryObj["Device ID"].Type != JTokenType.Integer)
                        {
                            AdminEndpointServer.SerializeNoGarbage("Device ID not found", responsePayload, out responsePayloadSize);
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                        }

                        // Both arguments are validated before either is read, so a missing or
                        // mistyped field gets its own message.
                        if (!queryObj.ContainsKey("Test type") || queryObj["Test type"].Type != JTokenType.String)
                        {
                            AdminEndpointServer.SerializeNoGarbage("Test type not found", responsePayload, out responsePayloadSize);
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                        }

                        var deviceID = (uint)queryObj["Device ID"];
                        var testType = (string)queryObj["Test type"];
                        var testTypeEnum = DeviceCommunication.NetworkingStressTests.NetworkStressTestType.All;
                        // Maps the display names a client sends to the enum. The initial All value
                        // is either overwritten or the request is rejected, so an unknown name
                        // never falls back to All.
                        switch (testType)
                        {
                            case "All":
                                testTypeEnum = DeviceCommunication.NetworkingStressTests.NetworkStressTestType.All;
                                break;
                            case "Request spam":
                                testTypeEnum = DeviceCommunication.NetworkingStressTests.NetworkStressTestType.RequestSpam;
                                break;
                            case "Remote message spam":
                                testTypeEnum = DeviceCommunication.NetworkingStressTests.NetworkStressTestType.RemoteMessageSpam;
                                break;
                            case "All devices remote message spam":
                                testTypeEnum = DeviceCommunication.NetworkingStressTests.NetworkStressTestType.AllDevicesRemoteMessageSpam;
                                break;
                            default:
                                AdminEndpointServer.SerializeNoGarbage("Test type not found", responsePayload, out responsePayloadSize);
                                return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                        }
                        GameEnvironmentDevice device = null;
                        // Because of short-circuit order, the lookup always runs first and always
                        // assigns device. The all-devices spam test starts even when the ID
                        // matches no device; device then holds whatever the failed lookup
                        // produced.
                        if (StaticData.gameEnvironmentHandler.TryGetDeviceByID(deviceID, out device) || testTypeEnum == DeviceCommunication.NetworkingStressTests.NetworkStressTestType.AllDevicesRemoteMessageSpam)
                        {
                            // Not awaited, like the firmware upgrade, so results appear only in
                            // the logs named in the reply.
                            _ = Task.Run(() =>
                            {
                                DeviceCommunication.NetworkingStressTests.StartNetworkStressTest(device, testTypeEnum);
                            });

                            AdminEndpointServer.SerializeNoGarbage("Network stress test started. Check master console or desktop for logs when finished", responsePayload, out responsePayloadSize);
                        }
                        else
                        {
                            AdminEndpointServer.SerializeNoGarbage("Device not found", responsePayload, out responsePayloadSize);
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                        }
                    }
                    return EndpointConnection.EndpointConnectionRequestResult.OK;
                // Leaves the payload untouched and reports zero bytes, so the caller receives no
                // reply data for this resource.
                default:
                    responsePayloadSize = 0;
                    return EndpointConnection.EndpointConnectionRequestResult.NotHandled;
            }
        }
    }
}
