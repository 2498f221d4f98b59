/*
 * Tests ConnectBrabenex against a running BrabenexDesktop process reached over its named pipe,
 * with UDP sockets bound where the online lights' Hostnames point. xUnit builds a new instance for
 * each test: the field initializers make a temp file and bind the two sockets, the constructor
 * fills the file and starts the process, and Dispose kills the process, closes the sockets and
 * deletes the file. Each test in ConnectBrabenexTests calls InitConnect, then makes calls and
 * reads what a light's socket got, in the order sent. Tests may rewrite the devices file while the
 * process runs, since the process reads it anew on each device list request.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using PriroZa;
using Xunit;

namespace Brabenex.Tests
{
    /// <summary>
    /// Each test starts the desktop app's stand-in on a devices file of its own and listens as both
    /// online lights on their Hostname, port 4003.
    /// </summary>
    public class ConnectBrabenexTests : IDisposable
    {
        /// <summary>
        /// The guid the process compares each login against: InitConnect with this value gets "0"
        /// back, and any other value gets "1".
        /// </summary>
        private const string DesktopGuid = "6c0f5a52-9d1e-4f7b-a3c4-1e2d3f4a5b6c";
        /// <summary>
        /// Desk Light and Wall Panel are UDP-online at the Hostnames the desk and panel sockets
        /// bind, while Hall Lamp is offline and nothing listens on its Hostname. Wall Panel is the
        /// only entry with IsOn 1, so replacing "\"IsOn\":1" changes it alone.
        /// </summary>
        private const string Devices = "[" +
            "{\"Name\":\"Desk Light\",\"SkuType\":\"Light Strip\",\"SegmentNums\":3,\"SkuId\":\"H6100\",\"Hostname\":\"127.0.0.1\",\"DeviceId\":\"AA:01\",\"IsUdpOnline\":true,\"BleVersionSoft\":\"1.00.00\",\"IsRzOn\":0,\"IsOn\":0}," +
            "{\"Name\":\"Wall Panel\",\"SkuType\":\"Light Panel\",\"SegmentNums\":10,\"SkuId\":\"H6609\",\"Hostname\":\"127.0.0.2\",\"DeviceId\":\"AA:02\",\"IsUdpOnline\":true,\"BleVersionSoft\":\"1.00.00\",\"IsRzOn\":1,\"IsOn\":1}," +
            "{\"Name\":\"Hall Lamp\",\"SkuType\":\"Lamp\",\"SegmentNums\":1,\"SkuId\":\"H6101\",\"Hostname\":\"127.0.0.3\",\"DeviceId\":\"AA:03\",\"IsUdpOnline\":false,\"BleVersionSoft\":\"1.00.00\",\"IsRzOn\":0,\"IsOn\":0}]";

        /// <summary>
        /// GetTempFileName creates an empty file with a unique name, so each test instance has its
        /// own device list.
        /// </summary>
        private readonly string devicesFile = Path.GetTempFileName();
        private Process desktop;
        /// <summary>
        /// Field initializers run before the constructor, so both sockets are bound before the
        /// process starts and before any call can send to them.
        /// </summary>
        private readonly UdpClient desk = Light("127.0.0.1");
        private readonly UdpClient panel = Light("127.0.0.2");
        private readonly ConnectBrabenex brabenex = new ConnectBrabenex();

        public ConnectBrabenexTests()
        {
            // Written before StartDesktop so that the first device list request, which reads this
            // file, finds the three lights.
            File.WriteAllText(devicesFile, Devices);
            StartDesktop();
        }

        private void StartDesktop()
        {
            // The launched file is the mono copy named BrabenexDesktop beside the test binaries;
            // it runs the exe given first, then gets the guid and the devices file, each path
            // quoted so that a space keeps it one argument.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            desktop = Process.Start(new ProcessStartInfo(Path.Combine(baseDir, "BrabenexDesktop"),
                "\"" + Path.Combine(baseDir, "BrabenexDesktop.exe") + "\" " + DesktopGuid + " \"" + devicesFile + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // ReadLine blocks until the process prints its first line, so no test goes on before
            // the process runs; a process that exits without printing gives null and fails here.
            Assert.Equal("serving BrabenexDesktopPipe", desktop.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // The process is killed and awaited first, so it no longer serves the pipe when the
            // next test starts its own.
            StopDesktop();
            desk.Dispose();
            panel.Dispose();
            File.Delete(devicesFile);
        }

        private void StopDesktop()
        {
            // Some tests already stop the process, so Dispose can reach here a second time and
            // then only waits.
            if (!desktop.HasExited)
            {
                desktop.Kill();
            }
            // Returns at once for an exited process and otherwise blocks until the kill has taken
            // effect.
            desktop.WaitForExit();
        }

        private static UdpClient Light(string hostname)
        {
            var light = new UdpClient(new IPEndPoint(IPAddress.Parse(hostname), 4003));
            // A call that sends nothing makes Receive throw after five seconds instead of hanging
            // the test.
            light.Client.ReceiveTimeout = 5000;
            return light;
        }

        private static string Received(UdpClient light)
        {
            // Receive fills in the sender's endpoint; only the payload is used.
            var from = new IPEndPoint(IPAddress.Any, 0);
            return Encoding.UTF8.GetString(light.Receive(ref from));
        }

        /// <summary>
        /// The frame carried base64-encoded in a razer.pt packet.
        /// </summary>
        private static byte[] ReceivedFrame(UdpClient light)
        {
            using (var packet = JsonDocument.Parse(Received(light)))
            {
                // A packet that isn't JSON of this shape throws here and fails the test.
                return Convert.FromBase64String(packet.RootElement.GetProperty("razer").GetProperty("pt").GetString());
            }
        }

        /// <summary>
        /// The control calls return their code as a string, so a ResponseCode is compared as its
        /// int value in text, SUCCESS as "0"; InitConnect returns the int itself.
        /// </summary>
        internal static string Code(ResponseCode code)
        {
            return ((int)code).ToString();
        }

        [Fact]
        public void InitConnectAcceptsOnlyTheDesktopGuid()
        {
            // A separate instance logs in with a guid the process answers with "1", which is
            // expected to give LOGIN_ERROR.
            Assert.Equal((int)ResponseCode.LOGIN_ERROR, new ConnectBrabenex().InitConnect("wrong guid"));
            Assert.Equal((int)ResponseCode.SUCCESS, brabenex.InitConnect(DesktopGuid));
            Assert.Contains("\"Name\":\"Wall Panel\"", brabenex.GetDeviceBaseInfo());

            // With the process gone no pipe answers, so a new instance's login is expected to give
            // START_ERROR, not LOGIN_ERROR.
            StopDesktop();
            Assert.Equal((int)ResponseCode.START_ERROR, new ConnectBrabenex().InitConnect(DesktopGuid));
        }

        [Fact]
        public void CallsGoOnOverANewPipeAfterTheDesktopAppRestarts()
        {
            // The instance is never logged in again, yet its list call must reach the restarted
            // process, since only the rewritten file holds "Window Panel".
            brabenex.InitConnect(DesktopGuid);
            StopDesktop();
            File.WriteAllText(devicesFile, Devices.Replace("Wall Panel", "Window Panel"));
            StartDesktop();
            Assert.Contains("\"Name\":\"Window Panel\"", brabenex.GetDeviceBaseInfo());
        }

        [Fact]
        public void DeviceSwitchControlTurnsAnOnlineLightOff()
        {
            brabenex.InitConnect(DesktopGuid);
            // Desk Light is online, so the switch goes out as a turn packet with the given value.
            Assert.Equal(Code(ResponseCode.SUCCESS), brabenex.DeviceSwitchControl("Desk Light", 0));
            Assert.Equal("{\"turn\":{\"val\":0}}", Received(desk));
            // Hall Lamp is listed with IsUdpOnline false, so it gives Offline_ERROR; a name
            // missing from the list gives SKUNAME_ERROR.
            Assert.Equal(Code(ResponseCode.Offline_ERROR), brabenex.DeviceSwitchControl("Hall Lamp", 1));
            Assert.Equal(Code(ResponseCode.SKUNAME_ERROR), brabenex.DeviceSwitchControl("No Such Light", 1));
        }

        [Fact]
        public void DeviceRZSwitchControlSendsTheSegmentModeFrame()
        {
            brabenex.InitConnect(DesktopGuid);
            Assert.Equal(Code(ResponseCode.SUCCESS), brabenex.DeviceRZSwitchControl("Desk Light", 1));
            // Only the frame reaching the desk socket is checked; the same six bytes also come
            // second in DeviceSegmentsColor's output below.
            Assert.Equal(new byte[] { 0xBB, 0x00, 0x01, 0xB1, 0x01, 0x0A }, ReceivedFrame(desk));
        }

        [Fact]
        public void DeviceBrightnessControlSendsBrightnessFrom1()
        {
            brabenex.InitConnect(DesktopGuid);
            // Brightness 0 is rejected before anything is sent, or the next packet read would not
            // be the 128 one.
            Assert.Equal(Code(ResponseCode.BRIGHT_INFO_ERROR), brabenex.DeviceBrightnessControl("Desk Light", 0));
            Assert.Equal(Code(ResponseCode.SUCCESS), brabenex.DeviceBrightnessControl("Desk Light", 128));
            Assert.Equal("{\"brightness\":{\"val\":128}}", Received(desk));
        }

        [Fact]
        public void DeviceColorControlSendsToEachNamedLight()
        {
            brabenex.InitConnect(DesktopGuid);
            // The names are split on commas, and each matching light gets the same colorwc packet,
            // its colour temperature left at 0.
            Assert.Equal(Code(ResponseCode.SUCCESS), brabenex.DeviceColorControl("Desk Light,Wall Panel", 255, 0, 16));
            var colorwc = "{\"colorwc\":{\"color\":{\"r\":255,\"g\":0,\"b\":16},\"colorTemInKelvin\":0}}";
            Assert.Equal(colorwc, Received(desk));
            Assert.Equal(colorwc, Received(panel));
            Assert.Equal(Code(ResponseCode.SKUNAME_ERROR), brabenex.DeviceColorControl("No Such Light", 255, 0, 16));

            // An empty list still logs in, as login and device list are separate requests, but
            // then no name can match.
            File.WriteAllText(devicesFile, "[]");
            var noDevices = new ConnectBrabenex();
            Assert.Equal((int)ResponseCode.SUCCESS, noDevices.InitConnect(DesktopGuid));
            Assert.Equal(Code(ResponseCode.SKUNAME_ERROR), noDevices.DeviceColorControl("Desk Light", 255, 0, 16));
        }

        [Fact]
        public void GetDeviceBaseInfoListsAllOrTheNamedLights()
        {
            brabenex.InitConnect(DesktopGuid);
            // Each entry keeps only Name, SegmentNums and SkuId, in file order, with IsUdpOnline
            // turned into isUdpOnline as 1 or 0.
            Assert.Equal("[{\"Name\":\"Desk Light\",\"SegmentNums\":3,\"SkuId\":\"H6100\",\"isUdpOnline\":1}," +
                "{\"Name\":\"Wall Panel\",\"SegmentNums\":10,\"SkuId\":\"H6609\",\"isUdpOnline\":1}," +
                "{\"Name\":\"Hall Lamp\",\"SegmentNums\":1,\"SkuId\":\"H6101\",\"isUdpOnline\":0}]", brabenex.GetDeviceBaseInfo());
            // Names not in the list are dropped rather than failing the call.
            Assert.Equal("[{\"Name\":\"Hall Lamp\",\"SegmentNums\":1,\"SkuId\":\"H6101\",\"isUdpOnline\":0}]",
                brabenex.GetDeviceBaseInfoByName("Hall Lamp,No Such Light"));
        }

        [Fact]
        public void DeviceSegmentsColorSwitchesOnThenSendsTheSegmentFrame()
        {
            brabenex.InitConnect(DesktopGuid);
            // Desk Light is listed with IsOn 0, so three packets arrive in this order: the
            // turn-on, the six-byte frame and the colour frame.
            Assert.Equal(Code(ResponseCode.SUCCESS), brabenex.DeviceSegmentsColor("Desk Light", "#FF0000,,#00FF00", 1));
            Assert.Equal("{\"turn\":{\"val\":1}}", Received(desk));
            Assert.Equal(new byte[] { 0xBB, 0x00, 0x01, 0xB1, 0x01, 0x0A }, ReceivedFrame(desk));
            // Gradient on, 3 segments: the two colours, then black for the missing third.
            Assert.Equal(new byte[] { 0xBB, 0x00, 0x0B, 0xB0, 0x01, 0x03, 0xFF, 0x00, 0x00, 0x00, 0xFF, 0x00, 0x00, 0x00, 0x00, 0x02 },
                ReceivedFrame(desk));

            // A second light of the same SKU that is off is switched on too.
            File.WriteAllText(devicesFile, Devices.Replace("\"H6609\"", "\"H6100\"").Replace("\"IsOn\":1", "\"IsOn\":0"));
            // Logging in again is expected to take in the rewritten list, where Wall Panel shares
            // Desk Light's SkuId H6100 and is off.
            brabenex.InitConnect(DesktopGuid);
            Assert.Equal(Code(ResponseCode.SUCCESS), brabenex.DeviceSegmentsColor("Desk Light,Wall Panel", "#FF0000", 1));
            // Only the panel's first packet is checked; the desk's packets stay unread until
            // Dispose closes its socket.
            Assert.Equal("{\"turn\":{\"val\":1}}", Received(panel));
        }

        [Fact]
        public void DeviceSegmentsColorSendsTheH6609Frames()
        {
            brabenex.InitConnect(DesktopGuid);
            Assert.Equal(Code(ResponseCode.SUCCESS), brabenex.DeviceSegmentsColor("Wall Panel", "#FF0000,#00FF00,#0000FF", 1));
            // No more colours than its 10 segments: 11 entries with the order's flags, the last one
            // repeating the first colour.
            var tenSegments = ReceivedFrame(panel);
            // The first 22 bytes are the six-byte header and the first four entries; the count 11
            // is one more than the panel's SegmentNums of 10.
            Assert.Equal(new byte[] { 0xBB, 0x00, 0x2E, 0xB4, 0x00, 11, 0xFF, 0, 0, 2, 0, 0xFF, 0, 2, 0, 0, 0xFF, 5, 0, 0, 0, 1 },
                tenSegments.Take(22));
            // Offset 6 + 10 * 4 = 46 is the eleventh four-byte entry after the header.
            Assert.Equal(new byte[] { 0xFF, 0, 0, 1 }, tenSegments.Skip(6 + 10 * 4).Take(4));
            // An XOR of 0 over all bytes means the last byte equals the XOR of all the bytes
            // before it.
            Assert.Equal(0, tenSegments.Aggregate(0, (x, b) => x ^ b));

            // Eleven colours, one more than the panel's SegmentNums of 10.
            var colours = string.Join(",", Enumerable.Repeat("#102030", 11));
            Assert.Equal(Code(ResponseCode.SUCCESS), brabenex.DeviceSegmentsColor("Wall Panel", colours, 1));

            var frame = ReceivedFrame(panel);
            // The H6609 is gradient-off, and takes 36 segments of R, G, B and a flag byte.
            Assert.Equal(new byte[] { 0xBB, 0x00, 0x92, 0xB4, 0x00, 36 }, frame.Take(6));
            // Entry 10 at offset 46 still carries the colour, entry 11 at offset 50 is black, and
            // the last, entry 35 at offset 146, has flag 2; 6 + 144 + 1 = 151 bytes in all.
            Assert.Equal(new byte[] { 0x10, 0x20, 0x30, 1 }, frame.Skip(6 + 10 * 4).Take(4));
            Assert.Equal(new byte[] { 0, 0, 0, 1 }, frame.Skip(6 + 11 * 4).Take(4));
            Assert.Equal(new byte[] { 0, 0, 0, 2 }, frame.Skip(6 + 35 * 4).Take(4));
            Assert.Equal(6 + 36 * 4 + 1, frame.Length);
            Assert.Equal(0, frame.Aggregate(0, (x, b) => x ^ b));
        }

        [Fact]
        public void DeviceSegmentsColorRejectsAColourThatDoesNotParse()
        {
            brabenex.InitConnect(DesktopGuid);
            // One unparsable entry fails the whole call with COLOR_INFO_ERROR.
            Assert.Equal(Code(ResponseCode.COLOR_INFO_ERROR), brabenex.DeviceSegmentsColor("Desk Light", "#FF0000,not a colour", 1));
        }
    }

    /// <summary>
    /// This class starts no desktop process and never calls InitConnect.
    /// </summary>
    public class ConnectBrabenexBeforeInitConnectTests
    {
        [Fact]
        public void EveryCallBeforeInitConnectIsPipeClientError()
        {
            var brabenex = new ConnectBrabenex();
            // GetDeviceBaseInfo too gives the code as text instead of a device list.
            var pipeClientError = ConnectBrabenexTests.Code(ResponseCode.PIPECLIENT_ERROR);
            Assert.Equal(pipeClientError, brabenex.DeviceSwitchControl("Desk Light", 1));
            Assert.Equal(pipeClientError, brabenex.DeviceColorControl("Desk Light", 1, 2, 3));
            Assert.Equal(pipeClientError, brabenex.DeviceSegmentsColor("Desk Light", "#FF0000", 1));
            Assert.Equal(pipeClientError, brabenex.GetDeviceBaseInfo());
        }
    }
}
