// Stand-in for the virtual audio driver's installer (the driver itself is a device and is not
// rebuilt). "install <cab>" and "update <cab>" record the device in
// LocalApplicationData/ZaltefenVAD/device.id, where the sender engine's stand-in looks for it;
// "remove" deletes the record. Exit code 0 on success, 1 for bad arguments, 2 for a missing cab.
using System;
using System.IO;

namespace ZaltefenVADInstaller
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ZaltefenVAD");
            string record = Path.Combine(folder, "device.id");
            string action = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (action == "remove" && args.Length == 1)
            {
                File.Delete(record);
                Console.WriteLine("Removed the audio driver.");
                return 0;
            }
            if ((action != "install" && action != "update") || args.Length != 2)
            {
                Console.Error.WriteLine("Usage: ZaltefenVADInstaller install|update \"<cab>\" | remove");
                return 1;
            }
            if (!File.Exists(args[1]))
            {
                Console.Error.WriteLine("Cab not found: " + args[1]);
                return 2;
            }
            Directory.CreateDirectory(folder);
            string id = File.Exists(record) ? File.ReadAllText(record).Trim() : "{0.0.0.00000000}." + Guid.NewGuid().ToString("B");
            File.WriteAllText(record, id);
            Console.WriteLine((action == "install" ? "Installed" : "Updated") + " the audio driver: " + id);
            return 0;
        }
    }
}
