/*
 * Checks the first exchanges with a terminal. Ping records the caller's address and push version,
 * and registry, push and ATTPHOTO get fixed answers. A blank serial number is closed without an
 * answer, and the options answer depends on firmware and the device's time zone. The tests share
 * one Server, so each registers its own serial number.
 */
using System.Data;
using Xunit;

namespace PushServer.Tests
{
    // The start, the link and the options
    public class LinkTests : IClassFixture<Server>
    {
        private readonly Server _server;

        public LinkTests(Server server)
        {
            _server = server;
        }

        [Fact]
        public void PingAnswersOkAndRecordsAddressAndPushVersion()
        {
            _server.AddDevice("LINK1");

            Assert.Equal("OK", _server.Get("ping?SN=LINK1&pushver=3.1.2"));

            DataRow device = _server.Query("SELECT * FROM Devices WHERE serialNumber = 'LINK1'").Rows[0];
            // The test connects over loopback, so the address stored is 127.0.0.1.
            Assert.Equal("127.0.0.1", device["ip"]);
            Assert.Equal("3.1.2", device["pushVersion"]);
        }

        [Fact]
        public void RegistryPushAndAttPhotoAreAnswered()
        {
            _server.AddDevice("LINK2");

            // Compared literally, trailing space included.
            Assert.Equal("RegistryCode=Uy47fxftP3 ", _server.Get("registry?SN=LINK2&pushver=3.1.2"));
            Assert.Contains("PushVersion=3.0.1\r\n", _server.Get("push?SN=LINK2"));
            Assert.Equal("OK", _server.Post("cdata?SN=LINK2&table=ATTPHOTO&stamp=1", "PIN=1\tSN=LINK2\tsize=4\tCMD=uploadphoto\n"));
        }

        [Fact]
        public void BlankSerialNumberIsClosedWithoutAnswer()
        {
            // Send returns "" when the server closes the connection without writing a byte.
            Assert.Equal("", _server.Get("ping?SN=&pushver=3.1.2"));
        }

        [Fact]
        public void OptionsAnswerFirmware3WithOk()
        {
            _server.AddDevice("OPT3");

            Assert.Equal("OK", _server.Get("cdata?SN=OPT3&options=all&pushver=3.1.2"));
        }

        [Fact]
        public void OptionsToOlderFirmwareCarryTheDeviceTimeZone()
        {
            // A deviceTimeZone of -3 must come out as TimeZone=-03:00 in the options and as a
            // -03:00 offset in the time answer.
            _server.AddDevice("OPT2", -3);

            string options = _server.Get("cdata?SN=OPT2&options=all&pushver=2.4.1");
            Assert.StartsWith("GET OPTION FROM:", options);
            Assert.Contains("\r\nTimeZone=-03:00\r\n", options);
            Assert.Matches(@"^Time=\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d-03:00$", _server.Get("cdata?SN=OPT2&type=time&pushver=2.4.1"));
        }

        [Fact]
        public void OptionsTakeTheSettingWhenTheDeviceTimeZoneIsOutOfRange()
        {
            // 20 is out of range, so the device value is dropped and +00:00 is sent instead.
            _server.AddDevice("OPT2B", 20);

            Assert.Contains("\r\nTimeZone=+00:00\r\n", _server.Get("cdata?SN=OPT2B&options=all&pushver=2.4.1"));
        }
    }
}
