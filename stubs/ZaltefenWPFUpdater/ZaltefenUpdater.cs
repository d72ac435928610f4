// Replacement for the maker's ZaltefenWPFUpdater library (not served by any registry): asks an
// update endpoint for the newest version and fetches its installer. The endpoint answers with
// the newest version on its first line and the installer's address on its second.
using System;
using System.IO;
using System.Net;
using System.Windows;

namespace ZaltefenWPFUpdater
{
    /// <summary>A newer version and where its installer is.</summary>
    public class ZaltefenUpdateInfo
    {
        public Version Version;
        public string InstallerUrl;
    }

    public static class ZaltefenUpdater
    {
        public static Application AppCurrent;

        /// <summary>The endpoint's newest version when it is newer than current; else null.</summary>
        public static ZaltefenUpdateInfo CheckForUpdate(string endpoint, Version current)
        {
            string[] lines;
            using (var client = new WebClient())
            {
                lines = client.DownloadString(endpoint).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
            Version newest;
            if (lines.Length < 2 || !Version.TryParse(lines[0].Trim(), out newest) || (current != null && newest <= current))
            {
                return null;
            }
            return new ZaltefenUpdateInfo { Version = newest, InstallerUrl = new Uri(new Uri(endpoint), lines[1].Trim()).ToString() };
        }

        /// <summary>Fetches the installer into the temp folder and returns its path.</summary>
        public static string DownloadInstaller(ZaltefenUpdateInfo update)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(update.InstallerUrl).LocalPath));
            using (var client = new WebClient())
            {
                client.DownloadFile(update.InstallerUrl, path);
            }
            return path;
        }
    }
}
