/*
 * Runs one command against a device: it checks the address, confirms a connection through
 * RequestHandler, then dispatches on the second argument and returns 0 on success or 1 otherwise.
 * Each command awaits a RequestHandler method and then reads the outcome from a flag on that same
 * handler, so a flag is only meaningful after its call completes. Settings are moved by
 * reflection. Face settings are copied from FaceSetting methods into a FaceModel by name, and
 * printing lists an object's public properties whose names start with a prefix. All parsing of
 * values happens before the write call, so bad input sends nothing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace FeverScreen
{
    internal class Program
    {
        /// <summary>
        /// The exit code is 0 only when a command ran and its handler flag was true; every refusal
        /// or failure gives 1.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            var handler = new RequestHandler();
            // Too few arguments is refused before the address is checked, so a lone address only
            // prints usage.
            if (args.Length < 2)
                return Usage();
            if (!handler.ValidateIPv4(args[0]))
            {
                Console.WriteLine($"{args[0]} is not a valid IPv4 address.");
                return 1;
            }

            // The connection is checked before the command is looked at, so even an unknown
            // command needs a reachable device before Usage is printed.
            await handler.CheckConnection(args[0]);
            if (!handler.isConnected)
            {
                Console.WriteLine($"Cannot connect to the device at {args[0]}.");
                return 1;
            }

            try
            {
                switch (args[1])
                {
                    case "check":
                        Console.WriteLine($"Connected to {handler.GetIPAddress()}.");
                        return 0;
                    case "face":
                        var current = await ReadFaceSettings(handler);
                        if (current == null)
                            return 1;
                        Print(current, "");
                        return 0;
                    case "face-set":
                        // face-set starts from the device's current values, so settings not named
                        // on the command line are written back unchanged.
                        var fm = await ReadFaceSettings(handler);
                        if (fm == null)
                            return 1;
                        foreach (var pair in args.Skip(2))
                        {
                            // A limit of 2 keeps any later '=' inside the value: "TempOffset=-0.3"
                            // gives TempOffset and -0.3, while a pair with no '=' gives one part
                            // and is refused as unknown.
                            var parts = pair.Split('=', 2);
                            // GetProperty without binding flags matches the name case-sensitively,
                            // so "capinterval" is refused.
                            var property = typeof(FaceModel).GetProperty(parts[0]);
                            if (property == null || parts.Length < 2)
                            {
                                Console.WriteLine($"Unknown setting: {pair}");
                                return 1;
                            }
                            // ChangeType throws FormatException on a value like "x", which goes to
                            // the catch below before Update runs. Earlier pairs were only set on
                            // the local model and are never sent.
                            property.SetValue(fm, Convert.ChangeType(parts[1], property.PropertyType));
                        }
                        // This is reached only when every pair converted, so one write carries all
                        // the changes.
                        await handler.Update(fm);
                        return Report(handler.isUpdated, "Saving the face settings");
                    case "face-defaults":
                        // The defaults are built locally rather than read from the device, so
                        // every face setting is overwritten.
                        var defaults = new FaceModel();
                        defaults.RestoreDefaults();
                        await handler.Update(defaults);
                        return Report(handler.isUpdated, "Restoring the factory defaults");
                    case "calibrate":
                        await handler.CalibrateTemperature();
                        return Report(handler.isCalibrated, "Calibrating the temperature");
                    case "reboot":
                        await handler.Reboot();
                        return Report(handler.isReboot, "Rebooting the device");
                    case "sync-time":
                        await handler.SyncLocalTime();
                        return Report(handler.isSetLocalTime, "Syncing the device time");
                    case "set-server":
                        await handler.SetServer();
                        return Report(handler.isSetServer, "Setting the upload server");
                    case "network":
                        await handler.GetNetworkSettings();
                        if (handler.isNetworkSettingOK)
                            Print(handler, "Out");
                        return Report(handler.isNetworkSettingOK, "Reading the network settings");
                    case "network-set":
                        // Seven arguments are the address, the command and five addresses in the
                        // order ip, mask, gateway, dns1, dns2.
                        if (args.Length != 7)
                            return Usage();
                        // All five are validated before anything is sent. FirstOrDefault yields
                        // the first invalid one, or null when all pass.
                        var bad = args.Skip(2).FirstOrDefault(a => !handler.ValidateIPv4(a));
                        if (bad != null)
                        {
                            Console.WriteLine($"{bad} is not a valid IPv4 address.");
                            return 1;
                        }
                        await handler.UpdateNetwork(args[2], args[3], args[4], args[5], args[6]);
                        return Report(handler.isNetworkUpdated, "Saving the network settings");
                    case "light":
                        await handler.GetLightSetting();
                        if (handler.isLightSettingOk)
                            Print(handler, "Light");
                        return Report(handler.isLightSettingOk, "Reading the light settings");
                    case "light-set":
                        // Ten arguments are the address, the command and eight integers.
                        if (args.Length != 10)
                            return Usage();
                        // int.Parse throws FormatException on "x" or OverflowException on
                        // "99999999999" before SetLightCfg, so a bad value sends nothing.
                        var v = args.Skip(2).Select(int.Parse).ToArray();
                        // The values are passed by position in the Usage order: mode, start hour,
                        // start minute, end hour, end minute, auto brightness, manual brightness,
                        // switch.
                        await handler.SetLightCfg(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7]);
                        return Report(handler.isLightCfgUpdated, "Saving the light settings");
                    default:
                        return Usage();
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                // Only these two parse failures are caught here; any other exception from a
                // handler call propagates out of Main.
                Console.WriteLine($"Nothing is sent: {ex.Message}");
                return 1;
            }
        }

        /// <summary>
        /// Returns null after printing when the handler's read flag is false or when FaceSetting
        /// cannot parse handler.Content. Retrieve is skipped when the flag is already false.
        /// </summary>
        private static async Task<FaceModel> ReadFaceSettings(RequestHandler handler)
        {
            await handler.GetFaceSettings();
            var fs = new FaceSetting();
            if (!handler.isFaceSettingOK || !fs.Retrieve(handler.Content))
            {
                Console.WriteLine($"Cannot read the face settings.");
                return null;
            }

            var fm = new FaceModel();
            // Every public FaceModel property needs a parameterless FaceSetting method of the same
            // name whose result fits the property type. Without one, GetMethod gives null and the
            // call throws.
            foreach (var property in typeof(FaceModel).GetProperties())
                property.SetValue(fm, typeof(FaceSetting).GetMethod(property.Name).Invoke(fs, null));
            return fm;
        }

        private static void Print(object source, string prefix)
        {
            // An empty prefix matches every property, while "Out" or "Light" picks the handler's
            // network or light properties. Only properties are listed, not fields, and their order
            // is whatever reflection returns.
            foreach (var property in source.GetType().GetProperties().Where(p => p.Name.StartsWith(prefix)))
                Console.WriteLine($"{property.Name}={property.GetValue(source)}");
        }

        private static int Report(bool ok, string action)
        {
            // Prints the action followed by succeeded or failed, and turns the flag into the exit
            // code.
            Console.WriteLine(ok ? $"{action} succeeded." : $"{action} failed.");
            return ok ? 0 : 1;
        }

        private static int Usage()
        {
            // Usage always returns 1, so a wrong command line ends with a failure code.
            Console.WriteLine("Usage: dotnet run --project src -- <device-ip> <command> [values]");
            Console.WriteLine("Commands: check, face, face-set Name=value ..., face-defaults, calibrate, reboot,");
            Console.WriteLine("  sync-time, set-server, network, network-set <ip> <mask> <gateway> <dns1> <dns2>, light,");
            Console.WriteLine("  light-set <mode> <startHour> <startMin> <endHour> <endMin> <brightAuto> <brightManual> <switch>");
            return 1;
        }
    }
}
