/*
 * Sends firmware images and configuration blobs through the encoder, fob, knob and lock helpers.
 * It then checks three things: what the EncoderStandIn stored, the result flag, and the last
 * progress percent. ConfigFile builds the blob that the SendConfiguration calls parse: a
 * length-prefixed JSON header with the server time and config id, followed by each file as a type
 * byte, a length and its bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EncoderDevice;
using QuadeVan.Encoders;
using QuadeVan.Fobs;
using QuadeVan.Knobs;
using QuadeVan.Locks;
using QuadeVan.Models.API;
using Xunit;

namespace QuadeVan.Tests.Hid
{
    public class FirmwareAndConfigTests
    {
        /// <summary>
        /// Each helper sends packets until the device asks for no more; the device takes an image
        /// only of its own boot file size.
        /// </summary>
        [Theory]
        [InlineData("encoder", 131586, true)]
        [InlineData("fob", 131328, true)]
        [InlineData("knob", 131328, true)]
        [InlineData("lock", 65792, true)]
        [InlineData("lock", 131328, false)]
        [InlineData("lock", 1000, false)]
        public void FirmwareIsSentInPackets(string target, int length, bool loaded)
        {
            // The encoder, knob and lock targets all use the lock bench; the encoder image lands
            // on the EncoderStandIn itself and the knob image on its knob.
            Bench bench = Bench.With(target == "fob" ? "fob" : "lock");
            byte[] firmware = Bench.Bytes(length, 3);

            bool sent;
            DeviceUnit unit;
            switch (target)
            {
                case "encoder":
                    sent = EncoderHelper.SendFirmwarePacket(bench.Encoder, firmware, bench);
                    unit = bench.Device.Self;
                    break;
                case "fob":
                    sent = FobHelper.SendFirmwarePacket(bench.Encoder, firmware, bench);
                    unit = bench.Device.Device;
                    break;
                case "knob":
                    sent = KnobHelper.SendFirmwarePacket(bench.Encoder, firmware, bench);
                    unit = bench.Device.Knob;
                    break;
                default:
                    sent = LockHelper.SendFirmwarePacket(bench.Encoder, firmware, bench);
                    unit = bench.Device.Device;
                    break;
            }

            Assert.Equal(loaded, sent);
            // A rejected image leaves Firmware null; the lock rows show it takes only its own
            // size, turning down the fob and knob size and a short image.
            Assert.Equal(loaded ? firmware : null, unit.Firmware);
            // Progress is checked only on a whole upload, where it must have reached 100.
            if (loaded)
                Assert.Equal(100, bench.LastPercent);
        }

        static byte[] ConfigFile(uint configId, params byte[][] files)
        {
            // ServerTime() is concatenated as its JSON text, so the header reads as one JSON
            // object.
            byte[] header = Encoding.UTF8.GetBytes("{\"servertime\":" + Bench.ServerTime() + ",\"configid\":" + configId + "}");
            // The length prefix is a ushort in BitConverter's machine byte order, so the header
            // must fit in 65535 bytes.
            List<byte> config = new List<byte>(BitConverter.GetBytes((ushort)header.Length));
            config.AddRange(header);
            // File types are numbered from 4: with two files, the first gets 4 and the second 5,
            // since type++ hands out the value before adding one.
            byte type = 4;
            foreach (byte[] file in files)
            {
                config.Add(type++);
                // Each file's length is a four-byte int, also in machine byte order.
                config.AddRange(BitConverter.GetBytes(file.Length));
                config.AddRange(file);
            }
            return config.ToArray();
        }

        [Fact]
        public void FobConfigurationSetsClockFilesAndConfigId()
        {
            Bench bench = Bench.With("fob");
            byte[][] files = { Bench.Bytes(700, 1), Bench.Bytes(30, 2) };

            // An empty MasterMeta is enough here, since the test checks files, config id, clock
            // and progress.
            Assert.True(FobHelper.SendConfiguration(bench.Encoder, ConfigFile(77, files), new MasterMeta(), bench));

            DeviceUnit fob = bench.Device.Device;
            Assert.Equal(files, fob.Files);
            Assert.Equal(77u, fob.ConfigID);
            // The clock comes from the header's servertime; the 0x80 on the last byte is the DST
            // bit that IsDST 1 sets.
            Assert.Equal(new byte[] { 0x56, 0x34, 0x12, 0x25, 0x12, 3, 0x28, 68 | 0x80 }, fob.Clock);
            Assert.Equal(100, bench.LastPercent);
        }

        [Fact]
        public void LockConfigurationSetsKnobClockFilesAndConfigId()
        {
            Bench bench = Bench.With("lock");
            // Clears the first of the clock bytes that Bench.Knob put at offset 12 of the knob
            // status.
            bench.Device.Knob.Status[12] = 0;
            byte[][] files = { Bench.Bytes(300, 5) };

            Assert.True(LockHelper.SendConfiguration(bench.Encoder, ConfigFile(9001, files), new MasterMeta(), bench));

            Assert.Equal(files, bench.Device.Device.Files);
            Assert.Equal(9001u, bench.Device.Device.ConfigID);
            // Only the first clock byte is checked; 0x56 is the first byte ClockIsSet expects
            // after ServerTime().
            Assert.Equal(0x56, bench.Device.Knob.Clock[0]);
        }

        [Fact]
        public void ProcessConfigFilesSendsEachFileAndCountsProgressOverAll()
        {
            Bench bench = Bench.With("fob");
            List<byte[]> files = new List<byte[]> { Bench.Bytes(700, 1), Bench.Bytes(30, 2) };

            // Success on the returned result is the only flag checked; the files must also land on
            // the fob in the order given.
            Assert.True(FobHelper.ProcessConfigFiles(bench.Encoder, files, bench).Success);

            Assert.Equal(files, bench.Device.Device.Files);
            Assert.Equal(100, bench.LastPercent);
        }

        [Fact]
        public void ProcessConfigFileSendsAFileInPackets()
        {
            Bench bench = Bench.With("lock");
            // The 1000-byte file goes out in packets but must be stored on the lock as one file.
            byte[] file = Bench.Bytes(1000, 9);

            Assert.True(LockHelper.ProcessConfigFile(bench.Encoder, file, bench).Success);

            Assert.Equal(file, bench.Device.Device.Files.Single());
        }
    }
}
