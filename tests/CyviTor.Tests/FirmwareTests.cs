/*
 * Drives a DFU upgrade of a seeded 1000-byte image through a sender that records each device
 * request. It checks the OTA start, data chunks, end and restart messages, and the error path when
 * one chunk is refused. It also checks that the firmware version list helper clears its
 * fetch-failed state once a later fetch succeeds. The first two tests share the image and the
 * recording sender. The third changes the static update server address and cache timestamp, and
 * starts a one-shot local HTTP server.
 */
using System.Net;
using System.Security.Cryptography;
using CalnoNor.MasterAdminClient;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using SolvaBex.AdminSystem;
using Xunit;
using static CalnoNor.MasterAdminClient.SharedAdminClasses;

namespace CyviTor.Tests
{
    public class FirmwareTests
    {
        // Records every request DFUUpgrade sends and answers OK, or ERROR for the OTA_DATA chunk numbered refuseChunk.
        private class RecordingSender : IRemoteDeviceRequestSender
        {
            /// <summary>
            /// Kept in call order, with each payload copied out of the message span, so the tests
            /// can index from the end and reassemble chunks after the upgrade returns.
            /// </summary>
            public readonly List<(DeviceMessageType type, byte[] data)> sent = new();
            /// <summary>
            /// Compared with a uint read from the chunk, so the default of -1 matches no chunk and
            /// nothing is refused.
            /// </summary>
            public int refuseChunk = -1;

            public AdminEndpointDeviceRequestResponseCode SendRemoteDeviceRequest(uint deviceID, DeviceMessageGroup.Message message, out DeviceResponseCode deviceResponseCode, out DeviceMessageGroup.Message responseMessage, int requestTimeoutMS = 1000)
            {
                var type = (DeviceMessageType)message.messageType;
                sent.Add((type, message.messageData.ToArray()));
                // Bytes 226 to 229 of an OTA_DATA payload hold the chunk number; with refuseChunk
                // set to 2, the third chunk sent gets ERROR.
                bool refused = type == DeviceMessageType.DCH_MESSAGE_TYPE_OTA_DATA && BitConverter.ToUInt32(message.messageData.Slice(226)) == refuseChunk;
                deviceResponseCode = refused ? DeviceResponseCode.ERROR : DeviceResponseCode.OK;
                responseMessage = default;
                // The transport result is always OK; only the device response code carries the
                // refusal.
                return AdminEndpointDeviceRequestResponseCode.DeviceResponseOK;
            }
        }

        private static byte[] Image()
        {
            var image = new byte[1000];
            // A fixed seed gives the same bytes on every call, so both upgrade tests send
            // identical content.
            new Random(7).NextBytes(image);
            return image;
        }

        [Fact]
        public void ChunksReassembleToTheImageAndOtaEndCarriesItsHash()
        {
            var image = Image();
            var sender = new RecordingSender();
            var steps = new List<DFUUpgrade.DFUUpgradeStep>();

            Assert.True(new DFUUpgrade(5, image, sender, (step, percent) => steps.Add(step)).PerformUpgrade(true, false));

            Assert.Equal(DeviceMessageType.DCH_MESSAGE_TYPE_OTA_START, sender.sent[0].type);
            Assert.Equal((uint)image.Length, BitConverter.ToUInt32(sender.sent[0].data));
            // With 225 data bytes per chunk, the 1000-byte image needs at least five OTA_DATA
            // messages.
            var chunks = sender.sent.Where(p => p.type == DeviceMessageType.DCH_MESSAGE_TYPE_OTA_DATA).ToList();
            // each chunk: 225 data bytes, the used length, the chunk number
            Assert.Equal(Enumerable.Range(0, chunks.Count).Select(i => (uint)i), chunks.Select(c => BitConverter.ToUInt32(c.data, 226)));
            // Byte 225 gives how many of the chunk's bytes are image data, so the padding of a
            // short final chunk is dropped before comparing.
            Assert.Equal(image, chunks.SelectMany(c => c.data.Take(c.data[225])).ToArray());
            // Right after the last chunk come exactly OTA_END and RESTART_SYSTEM, so sent[^2]
            // below is the OTA_END payload.
            Assert.Equal(new[] { DeviceMessageType.DCH_MESSAGE_TYPE_OTA_END, DeviceMessageType.DCH_MESSAGE_TYPE_RESTART_SYSTEM }, sender.sent.Skip(1 + chunks.Count).Select(p => p.type));
            // The first 32 bytes of OTA_END must be the SHA-256 of the whole image.
            Assert.Equal(SHA256.HashData(image), sender.sent[^2].data.Take(32).ToArray());
            Assert.Equal(DFUUpgrade.DFUUpgradeStep.EndOK, steps[^1]);
        }

        [Fact]
        public void RefusedChunkEndsInTheErrorStep()
        {
            var sender = new RecordingSender { refuseChunk = 2 };
            var steps = new List<DFUUpgrade.DFUUpgradeStep>();

            Assert.False(new DFUUpgrade(5, Image(), sender, (step, percent) => steps.Add(step)).PerformUpgrade(true, false));

            Assert.Equal(DFUUpgrade.DFUUpgradeStep.EndERROR, steps[^1]);
            // Stopping at the refused chunk means the device is never told the image is complete.
            Assert.DoesNotContain(sender.sent, p => p.type == DeviceMessageType.DCH_MESSAGE_TYPE_OTA_END);
        }

        [Fact]
        public void AVersionListFetchedAfterAFailedOneIsNoLongerReportedAsFailed()
        {
            string folder = Directory.CreateTempSubdirectory("cyvitor-firmware").FullName;
            TestMaster.Create(folder, """{"devices":[],"profiles":[],"currentProfileName":"Default"}""");
            int port = TestMaster.FreePort();
            // The update server address is a static option and is not restored after the test.
            StaticData.options.firmwareUpdateServer = $"http://127.0.0.1:{port}";
            try
            {
                // the update server is not up yet
                FirmwareUpdaterHelper.lastCachedDataTimestamp = DateTime.MinValue;
                // Waits up to 10 s for the fetch that follows the timestamp reset to finish before
                // reading its outcome.
                Assert.True(SpinWait.SpinUntil(() => !FirmwareUpdaterHelper.GetState().loading, 10000));
                Assert.True(FirmwareUpdaterHelper.GetState().failedToFetch);

                using var server = new HttpListener();
                server.Prefixes.Add($"http://127.0.0.1:{port}/");
                server.Start();
                // Serves exactly one request with an empty JSON array, enough for the single
                // refetch below.
                _ = Task.Run(() =>
                {
                    var context = server.GetContext();
                    context.Response.OutputStream.Write("[]"u8);
                    context.Response.Close();
                });
                // a day later the list is fetched again
                FirmwareUpdaterHelper.lastCachedDataTimestamp = DateTime.MinValue;
                Assert.True(SpinWait.SpinUntil(() => !FirmwareUpdaterHelper.GetState().loading, 10000));
                // A successful fetch must clear the flag left by the earlier failure.
                Assert.False(FirmwareUpdaterHelper.GetState().failedToFetch);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
