/*
 * Runs each command of Program.Main end to end against a Camera listening on 127.0.0.2. The tests
 * check both the console text and the values the camera recorded. xUnit creates a new class
 * instance for each test, so every test starts a fresh Camera with its default values, and Dispose
 * stops it before the next one binds the same address.
 */
using Device;
using Xunit;

namespace FeverScreen.Tests
{
    // Each job through the start, against the camera's stand-in on an address of its own.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The Camera binds port 80 on this address in its constructor, so only one instance can
        /// hold it at a time.
        /// </summary>
        private readonly Camera camera = new Camera("127.0.0.2");

        public void Dispose() => camera.Stop();

        /// <summary>
        /// Callers pass only the command and its values; the exit code is asserted inside
        /// StartTests.Run.
        /// </summary>
        private static Task<string> Run(int exitCode, params string[] args) =>
            StartTests.Run(exitCode, args.Prepend("127.0.0.2").ToArray());

        [Fact]
        public async Task Check()
        {
            Assert.Contains("Connected to 127.0.0.2.", await Run(0, "check"));
        }

        [Fact]
        public async Task FaceSetThenFace()
        {
            // Only two settings are named, so the others are written back as they were read.
            await Run(0, "face-set", "CapInterval=5", "TempOffset=-0.3");
            var face = await Run(0, "face");
            Assert.Contains("CapInterval=5", face);
            Assert.Contains("TempOffset=-0.3", face);
            // 75 is the camera's starting rec_score, which shows that face-set kept a value it was
            // not given.
            Assert.Contains("RecScore=75", face);
        }

        [Fact]
        public async Task FaceDefaultsThenFace()
        {
            // The expected 3, 70 and 100 differ from the camera's starting 2, 75 and 200, so the
            // asserts prove the defaults were written.
            await Run(0, "face-defaults");
            var face = await Run(0, "face");
            Assert.Contains("CapInterval=3", face);
            Assert.Contains("RecScore=70", face);
            Assert.Contains("RelayTime=100", face);
        }

        [Fact]
        public async Task Calibrate()
        {
            // The expected line is not Report's wording, so this asserts text written during
            // CalibrateTemperature.
            Assert.Contains("Temperature is calibrated.", await Run(0, "calibrate"));
        }

        [Fact]
        public async Task Reboot()
        {
            Assert.Contains("Rebooting the device succeeded.", await Run(0, "reboot"));
        }

        [Fact]
        public async Task SyncTime()
        {
            // Forces the process's local zone to UTC and drops the cached zone so
            // TimeZoneInfo.Local is read again.
            Environment.SetEnvironmentVariable("TZ", "UTC");
            TimeZoneInfo.ClearCachedData();
            var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await Run(0, "sync-time");
            // The sent time must lie between one second before the run and the moment of the
            // assert.
            Assert.InRange(long.Parse(camera.Values["localtime"]), before - 1000, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // The camera starts with Tzone "26", so "13" can only be a value sync-time sent.
            Assert.Equal("13", camera.Values["Tzone"]);
        }

        [Fact]
        public async Task SetServer()
        {
            await Run(0, "set-server");
            // Serverip and Port are not among the camera's starting keys, so they exist only if
            // set-server posted them; a missing key throws.
            Assert.EndsWith("/api/face", camera.Values["Serverip"]);
            Assert.Equal("8085", camera.Values["Port"]);
        }

        [Fact]
        public async Task NetworkSetThenNetwork()
        {
            // The network output uses the handler's own names, such as OutDNSPrimary for the
            // camera's outDNSFirstServer.
            await Run(0, "network-set", "192.0.2.20", "255.255.0.0", "192.0.2.254", "192.0.2.2", "192.0.2.3");
            var network = await Run(0, "network");
            Assert.Contains("OutIPAddr=192.0.2.20", network);
            Assert.Contains("OutMaskAddr=255.255.0.0", network);
            Assert.Contains("OutGateway=192.0.2.254", network);
            Assert.Contains("OutDNSPrimary=192.0.2.2", network);
            Assert.Contains("OutDNSSecondary=192.0.2.3", network);
        }

        [Fact]
        public async Task LightSetInEachModeThenLight()
        {
            // The values map by position: mode 2, times 1, 2, 3 and 4, auto brightness 5, manual
            // brightness 6, switch 1. The start hour is expected to stay at the camera's 18 in
            // mode 2 although 1 was sent.
            await Run(0, "light-set", "2", "1", "2", "3", "4", "5", "6", "1");
            var light = await Run(0, "light");
            Assert.Contains("LightMode=2", light);
            Assert.Contains("LightBrightManual=6", light);
            Assert.Contains("LightSwitch=1", light);
            Assert.Contains("LightStartHour=18", light);

            // In mode 1 all four times and the auto brightness are expected to be stored.
            await Run(0, "light-set", "1", "19", "15", "7", "45", "90", "6", "1");
            light = await Run(0, "light");
            Assert.Contains("LightMode=1", light);
            Assert.Contains("LightStartHour=19", light);
            Assert.Contains("LightStartMin=15", light);
            Assert.Contains("LightEndHour=7", light);
            Assert.Contains("LightEndMin=45", light);
            Assert.Contains("LightBrightAuto=90", light);
        }

        [Fact]
        public async Task RefusesBadValuesWithNothingSent()
        {
            // All three calls stop before any write: at the unknown Bogus, at the FormatException
            // from "x", and at a mask with only three parts.
            Assert.Contains("Unknown setting: Bogus=1", await Run(1, "face-set", "CapInterval=5", "Bogus=1"));
            Assert.Contains("Nothing is sent", await Run(1, "face-set", "CapInterval=x"));
            Assert.Contains("255.255.0 is not a valid IPv4 address",
                await Run(1, "network-set", "192.0.2.20", "255.255.0", "192.0.2.254", "192.0.2.2", "192.0.2.3"));
            // cap_interval is still "2", so the accepted CapInterval=5 from the first call was
            // never sent.
            Assert.Equal("2", camera.Values["cap_interval"]);
            Assert.Equal("192.0.2.10", camera.Values["outIPAddr"]);
        }
    }
}
