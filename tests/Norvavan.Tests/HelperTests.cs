/*
 * Checks Helper's HTTP calls against a FakeServer together with its structure marshalling.
 * Structures are marshalled to bytes, served or posted, and read back field by field. Separate
 * tests cover statuses other than OK, an address with no listener, a buffer that is too short, and
 * the char form of a structure.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using Norvavan.Devices.FuelRigServer;
using Xunit;

namespace Norvavan.Tests
{
    /// <summary>
    /// The transport that every device job rests on: Helper's HTTP calls and the structure marshalling.
    /// </summary>
    public class HelperTests
    {
        /// <summary>
        /// Fills every kind of field: strings, an array of nested DRIVER structures, float and byte
        /// arrays, and single values. FuelDensity runs 700, 701, … 739, so its last element shows
        /// whether the whole array survives.
        /// </summary>
        private static CONFIG SampleConfig() => new CONFIG
        {
            Event = "Spa 24h",
            Session = "Race",
            Drivers = new[]
            {
                new DRIVER { Number = 7, Name = "Ann", Team = "Blue", Capacity = 90.5f },
                new DRIVER { Number = 8, Name = "Bob", Team = "Red", Capacity = 88f },
                new DRIVER { Number = 9, Name = "Cid", Team = "Green", Capacity = 70f },
            },
            Settings = new SETTINGS { Divisor = 12.5f, Max = 4000, FuelDensity = Enumerable.Range(0, 40).Select(i => 700f + i).ToArray() },
            DefaultTime = 12.3f,
            DeviceName = "Rig 1",
            QuickFill = new[] { 1f, 2f, 3f, 4f, 5f },
            QuickFillType = new byte[] { 0, 1, 2, 3, 0 },
            PinCode = new byte[] { 1, 2, 3, 4 },
            ThemeR = 33,
        };

        [Fact]
        public void HttpGetOfAStructureReadsTheConfigThatTheDeviceServes()
        {
            // The server returns the marshalled sample, so decoding it with HttpGet<CONFIG> is a
            // round trip.
            using (var device = new FakeServer(HttpStatusCode.OK, Helper.StructureToByteArray(SampleConfig())))
            {
                var (status, config) = Helper.HttpGet<CONFIG>(device.Url + "/CONFIG");

                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal("/CONFIG", device.RequestPath);
                Assert.Equal("Spa 24h", config.Event);
                Assert.Equal("Rig 1", config.DeviceName);
                Assert.Equal(new[] { "Ann", "Bob", "Cid" }, config.Drivers.Select(x => x.Name));
                Assert.Equal(88f, config.Drivers[1].Capacity);
                // 700 + 39 = 739, so this checks the final element of the 40.
                Assert.Equal(739f, config.Settings.FuelDensity[39]);
                Assert.Equal(new byte[] { 0, 1, 2, 3, 0 }, config.QuickFillType);
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, config.PinCode);
                Assert.Equal(33, config.ThemeR);
            }
        }

        [Fact]
        public void HttpPostOfAStructureSendsItsMarshalledBytesAndHandsBackTheReply()
        {
            var config = SampleConfig();
            using (var device = new FakeServer(HttpStatusCode.OK, new byte[] { 1 }))
            {
                // With a structure as the body, the reply comes back as raw bytes in Response and
                // is not decoded.
                var response = Helper.HttpPost<CONFIG>(device.Url + "/CONFIG", config);

                Assert.Equal(HttpStatusCode.OK, response.HttpStatusCode);
                Assert.Equal(new byte[] { 1 }, response.Response);
                // The body length must equal the marshalled size, which shows the whole structure
                // was sent.
                Assert.Equal(Marshal.SizeOf<CONFIG>(), device.Received.Length);
                var sent = Helper.ByteArrayToStructure<CONFIG>(device.Received);
                Assert.Equal(config.Event, sent.Event);
                Assert.Equal(config.Drivers.Select(x => x.Team), sent.Drivers.Select(x => x.Team));
                Assert.Equal(config.Settings.FuelDensity, sent.Settings.FuelDensity);
                Assert.Equal(config.PinCode, sent.PinCode);
            }
        }

        [Fact]
        public void HttpPostOfRawBytesReadsTheReplyAsAStructure()
        {
            var reply = new WEIGHTCALIBRATION { Divisor = 12.5f, Max = 4000, Low = 900, Empty = 300 };
            using (var device = new FakeServer(HttpStatusCode.OK, Helper.StructureToByteArray(reply)))
            {
                // With raw bytes as the body, this overload decodes the reply as
                // WEIGHTCALIBRATION. The body here is the four marshalled bytes of 42.5f.
                var (status, calibration) = Helper.HttpPost<WEIGHTCALIBRATION>(device.Url + "/SETWEIGHT", Helper.StructureToByteArray(42.5f));

                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal(42.5f, Helper.ByteArrayToStructure<float>(device.Received));
                Assert.Equal(12.5f, calibration.Divisor);
                Assert.Equal(4000, calibration.Max);
                Assert.Equal(300, calibration.Empty);
            }
        }

        [Fact]
        public void AnAnswerThatIsNotOkGivesItsStatusWithoutData()
        {
            using (var device = new FakeServer(HttpStatusCode.NotFound, new byte[0]))
            {
                // A status other than OK gives a default structure, which is why the string field
                // Event is null.
                var (status, config) = Helper.HttpGet<CONFIG>(device.Url + "/CONFIG");

                Assert.Equal(HttpStatusCode.NotFound, status);
                Assert.Null(config.Event);
            }
            using (var device = new FakeServer(HttpStatusCode.NotAcceptable, new byte[0]))
            {
                var response = Helper.HttpPost<CONFIG>(device.Url + "/CONFIG", SampleConfig());

                Assert.Equal(HttpStatusCode.NotAcceptable, response.HttpStatusCode);
                Assert.Null(response.Response);
            }
        }

        [Fact]
        public void AnAddressThatNothingAnswersGivesGone()
        {
            // The free port has no listener, so the connection is refused. That comes back as
            // Gone, the same status that makes DeviceBase stop polling.
            var response = Helper.HttpGet($"http://127.0.0.1:{FakeServer.FreePort()}/KEEPALIVE");

            Assert.Equal(HttpStatusCode.Gone, response.Status);
            Assert.Null(response.Data);
        }

        [Fact]
        public void ByteArrayToStructureRefusesABufferShorterThanTheStructure()
        {
            var bytes = Helper.StructureToByteArray(SampleConfig());

            // Being one byte short is enough to throw ArgumentException.
            Assert.Throws<ArgumentException>(() => Helper.ByteArrayToStructure<CONFIG>(bytes.Take(bytes.Length - 1).ToArray()));
        }

        [Fact]
        public void StructureToCharArrayGivesOneCharForEachByteOfTheStructure()
        {
            var request = new FUELREQUEST { CarIndex = 2, FillTime = 12.5f, Lock = 1 };

            // Each byte becomes the char with the same numeric value. The bytes are not decoded as
            // text.
            Assert.Equal(Helper.StructureToByteArray(request).Select(b => (char)b), Helper.StructureToCharArray(request));
        }
    }
}
