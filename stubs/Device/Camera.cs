// A stand-in for the fever-screening camera's web interface, not the device itself: it serves on
// port 80 of one address the pages and forms that FeverScreen's RequestHandler calls, and keeps in
// memory the values it is sent.
using System.Net;
using System.Web;

namespace Device
{
    /// <summary>
    /// Accepts requests in a loop that the constructor starts without awaiting, and answers each in
    /// turn until Stop closes the listener. A request to a known form path has its URL-encoded body
    /// copied field by field into Values. A localtime field, in milliseconds, sets the offset that
    /// GetCameraTime adds to the current UTC time. The three settings pages render the current
    /// Values as input elements, with the face page placed between the two markers. Any other path
    /// gets a 404 with an empty body.
    /// </summary>
    public class Camera
    {
        private const string StartMarker = @"<!---------\/---------ASP_GET---------\/--------->";
        private const string EndMarker = @"<!---------/\---------ASP_GET---------/\--------->";
        private static readonly string[] FaceKeys = { "cap_interval", "cap_goodness", "cap_blur", "rec_liveness",
            "rec_score", "rec_times", "rec_distance", "face_expos", "temp_offset", "relay_time", "relay_state",
            "io_mode", "temp_detect_mode" };
        private static readonly string[] NetworkKeys = { "outIPAddr", "outMaskAddr", "outGateway",
            "outDNSFirstServer", "outDNSSecondServer" };
        private static readonly string[] LightKeys = { "LightMode", "StartHour", "StartMin", "EndHour", "EndMin",
            "LightSwitch", "BrightManu", "BrightAuto" };

        // The forms it takes, with the answer to each.
        private static readonly Dictionary<string, string> Forms = new()
        {
            ["/form/faceCfgSet"] = "$STATE$=1\n",
            ["/form/tempCalibrate"] = "$STATE$=1\n",
            ["/form/reboot"] = "",
            ["/form/CameraTimeSet"] = "",
            ["/cgi/face.cgi"] = "",
            ["/form/netparaCfg"] = "$STATE$=1",
            ["/form/lightSet"] = "$STATE$=1",
        };

        public readonly Dictionary<string, string> Values = new()
        {
            ["cap_interval"] = "2", ["cap_goodness"] = "0.8", ["cap_blur"] = "0.2", ["rec_liveness"] = "0.8",
            ["rec_score"] = "75", ["rec_times"] = "2", ["rec_distance"] = "1", ["face_expos"] = "60",
            ["temp_offset"] = "0.5", ["relay_time"] = "200", ["relay_state"] = "1", ["io_mode"] = "1",
            ["temp_detect_mode"] = "1",
            ["outIPAddr"] = "192.0.2.10", ["outMaskAddr"] = "255.255.255.0", ["outGateway"] = "192.0.2.1",
            ["outDNSFirstServer"] = "192.0.2.53", ["outDNSSecondServer"] = "198.51.100.53",
            ["LightMode"] = "1", ["StartHour"] = "18", ["StartMin"] = "0", ["EndHour"] = "6", ["EndMin"] = "30",
            ["LightSwitch"] = "0", ["BrightManu"] = "50", ["BrightAuto"] = "80",
            ["Tzone"] = "26",
        };

        public bool Verbose;
        private readonly HttpListener listener = new();
        private long clockOffsetMs;

        public Camera(string address)
        {
            listener.Prefixes.Add($"http://{address}:80/");
            listener.Start();
            _ = Serve();
        }

        public void Stop() => listener.Close();

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
            if (Verbose)
                Console.WriteLine($"{path} {form}");

            if (Forms.TryGetValue(path, out var body))
            {
                foreach (string key in form)
                    Values[key] = form[key];
                if (form["localtime"] != null)
                    clockOffsetMs = long.Parse(form["localtime"]) - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            else if (path == "/cgi/GetCameraTime")
                body = $"{DateTimeOffset.UtcNow.AddMilliseconds(clockOffsetMs):yyyy-MM-dd HH:mm:ss} UTC, zone {Values["Tzone"]}";
            else if (path == "/browse/settings/faceSet.asp")
                body = StartMarker + "\r\n" + string.Concat(FaceKeys.Select(key =>
                    $"<div style=\"display:none;\"><input id=\"{key}_\" type=\"text\" value=\"{Values[key]}\"/></div>\r\n")) + EndMarker;
            else if (path == "/browse/settings/network.asp")
                body = string.Concat(NetworkKeys.Select(key =>
                    $"<input id=\"{key}Get\" type=\"hidden\" value='{Values[key]}'/>\n"));
            else if (path == "/browse/settings/cameraSet.asp")
                body = string.Concat(LightKeys.Select(key =>
                    $"<input id=\"{key}_\" type=\"text\" value='{Values[key]}'/>\n"));
            else
            {
                context.Response.StatusCode = 404;
                body = "";
            }

            var bytes = System.Text.Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        public static void Main(string[] args)
        {
            var address = args.Length > 0 ? args[0] : "127.0.0.1";
            new Camera(address) { Verbose = true };
            Console.WriteLine($"Camera stand-in serving http://{address}:80/ until stopped (Ctrl+C).");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
