/*
 * Provides the shared Run helper, which calls Program.Main in-process with captured console output
 * and asserts its exit code. The tests here cover failures that need no Camera: a bad address, an
 * address where nothing listens, a page without the expected fields, and FaceSetting's parsing of
 * a reply.
 */
using System.Net;
using Xunit;

// The tests share the console, whose output they read.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FeverScreen.Tests
{
    public class StartTests
    {
        /// <summary>
        /// SetOut replaces the process-wide console and is not restored, which is why parallel runs
        /// are disabled. A fresh writer per call means the result holds only this run's output.
        /// </summary>
        internal static async Task<string> Run(int exitCode, params string[] args)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            Assert.Equal(exitCode, await Program.Main(args));
            return output.ToString();
        }

        [Fact]
        public async Task RefusesABadDeviceAddress()
        {
            // 300 exceeds 255, so the address is refused before any connection attempt.
            Assert.Contains("300.1.1.1 is not a valid IPv4 address", await Run(1, "300.1.1.1", "check"));
        }

        [Fact]
        public async Task StopsWhenNoCameraAnswers()
        {
            Assert.Contains("Cannot connect to the device at 127.0.0.3", await Run(1, "127.0.0.3", "face"));
        }

        [Fact]
        public async Task ReadsFailWithoutACameraBehindTheAddress()
        {
            // The flags start true, so the assert shows that each failed read sets its flag to
            // false instead of leaving it.
            var handler = new RequestHandler { isFaceSettingOK = true, isNetworkSettingOK = true, isLightSettingOk = true };
            await handler.CheckConnection("127.0.0.3");
            await handler.GetFaceSettings();
            await handler.GetNetworkSettings();
            await handler.GetLightSetting();
            Assert.False(handler.isFaceSettingOK || handler.isNetworkSettingOK || handler.isLightSettingOk);
        }

        [Fact]
        public async Task ReadsFailOnAPageWithoutTheirFields()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.4:80/");
            listener.Start();
            // Every request gets the same empty page, whatever its path.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    context.Response.OutputStream.Write("<html></html>\n"u8);
                    context.Response.Close();
                }
            });
            try
            {
                Assert.Contains("Cannot read the face settings.", await Run(1, "127.0.0.4", "face"));
                // This message is not Program's wording, so it comes from the handler, while the
                // face and light failures come from ReadFaceSettings and Report.
                Assert.Contains("Cannot retrieve network settings.", await Run(1, "127.0.0.4", "network"));
                Assert.Contains("Reading the light settings failed.", await Run(1, "127.0.0.4", "light"));
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void RetrieveNeedsThirteenLinesAndReadsKeysInAnyCase()
        {
            var reply = "cap_interval_type=4\r\nCAP_GOODNESS_TYPE=0.5\r\ncap_blur_type=0.3\r\nrec_liveness_type=0.7\r\n"
                + "rec_score_type=70\r\nrec_times_type=3\r\nrec_distance_type=0\r\nface_expos_type=50\r\n"
                + "temp_offset_type=0\r\nrelay_time_type=100\r\nrelay_state_type=0\r\nio_mode_type=0\r\nTemp_Detect_Mode_Type=1";
            // Dropping the last line leaves twelve key=value lines, which Retrieve rejects.
            Assert.False(new FaceSetting().Retrieve(reply.Substring(0, reply.LastIndexOf("\r\n"))));

            var fs = new FaceSetting();
            Assert.True(fs.Retrieve(reply));
            // 4, 0.5 and 1 come from the first line, the upper-case second line and the mixed-case
            // last line.
            Assert.Equal(4, fs.CapInterval());
            Assert.Equal(0.5, fs.CapGoodness());
            Assert.Equal(1, fs.TempDetectMode());
        }
    }
}
