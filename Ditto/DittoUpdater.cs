using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using Zaltefen;
using ZaltefenWPFControls;
using ZaltefenWPFUpdater;

namespace Ditto
{
    /// <summary>
    /// Asks the update endpoint for this build's bitness for a newer version, offers it, fetches
    /// and starts its installer, then closes Ditto.
    /// </summary>
    internal static class DittoUpdater
    {
        private const string TAG = "DittoUpdater";

        private static string UpdateEndpoint
        {
            get { return Environment.Is64BitProcess ? App.UPDATEENDPOINT64 : App.UPDATEENDPOINT32; }
        }

        /// <summary>
        /// True when a newer version was found and offered. A failed check is shown to the user
        /// only when the user asked for it.
        /// </summary>
        internal static bool CheckForUpdates(bool userRequested)
        {
            ZaltefenUpdateInfo update = FindUpdate(userRequested);
            if (update == null)
            {
                return false;
            }
            OfferUpdate(update);
            return true;
        }

        /// <summary>
        /// Checks off the UI thread, then offers what it found on it.
        /// </summary>
        internal static async void CheckForUpdatesAsync(bool userRequested)
        {
            ZaltefenUpdateInfo update = await Task.Run(() => FindUpdate(false));
            if (update != null)
            {
                OfferUpdate(update);
            }
        }

        private static ZaltefenUpdateInfo FindUpdate(bool userRequested)
        {
            try
            {
                ZaltefenUpdateInfo update = ZaltefenUpdater.CheckForUpdate(UpdateEndpoint, App.ThisAppVersion);
                Logger.I(TAG, "[Updates] " + (update == null ? "No newer version" : "Found version " + update.Version));
                return update;
            }
            catch (Exception ex)
            {
                Logger.W(TAG, "[Updates] Unable to check for updates: " + ex.Message);
                if (userRequested)
                {
                    MessageWindow.ShowDialog("Unable to check for updates. Please try again later.", Application.Current.MainWindow);
                }
                return null;
            }
        }

        private static void OfferUpdate(ZaltefenUpdateInfo update)
        {
            MessageWindow prompt = new MessageWindow("Ditto " + update.Version + " is available. Would you like to install it now?", "Update Available", App.GetLanguageString("Yes"), App.GetLanguageString("No"));
            if (Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                prompt.Owner = Application.Current.MainWindow;
            }
            if (prompt.ShowDialog() != true)
            {
                return;
            }

            try
            {
                string installerPath = ZaltefenUpdater.DownloadInstaller(update);
                Logger.I(TAG, "[Updates] Starting installer " + installerPath);
                Process.Start(installerPath);
            }
            catch (Exception ex)
            {
                Logger.E(TAG, "[Updates] Unable to install the update: " + ex.Message);
                MessageWindow.ShowDialog("Unable to download the update. Please try again later.", Application.Current.MainWindow);
                return;
            }
            MainWindow.CloseBecauseOfUpdating();
        }
    }
}
