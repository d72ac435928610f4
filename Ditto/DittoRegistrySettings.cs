using ZaltefenWPFObjects;

namespace Ditto
{
    /// <summary>
    /// Switches read from the registry, under Software\&lt;App.CompanyName&gt;\Ditto in both the
    /// current-user and local-machine hives, each looked up once and cached for the process
    /// lifetime.
    /// </summary>
    public class DittoRegistrySettings : ZaltefenWindowsRegistry
    {
        private static bool DisableAutoUpdatesLoaded = false;
        private static bool _DisableAutoUpdates = false;

        private static bool DisableDesktopDuplicatorVMCheckLoaded = false;
        private static bool _DisableDesktopDuplicatorVMCheck = false;

        private static bool UseRoamingFolderLoaded = false;
        /// <summary>
        /// The Loaded flags are set inside the Check methods before reading, so a read that throws
        /// is not retried and the default false stays cached.
        /// </summary>
        private static bool _UseRoamingFolder = false;

        /// <summary>
        /// 
        /// If true: dont show update prompt
        /// 
        /// <para>
        /// 
        /// --------------------  REGISTRY HOW-TO
        /// 
        /// </para>
        /// <para>
        /// 
        /// In the value name box, type DisableAutoUpdates.
        /// 
        /// </para>
        /// <para>
        /// 
        /// In the value data box, type 1.
        /// 
        /// </para>
        /// <para>
        /// 
        /// Specify whether you want to display the results as Hexadecimal or Decimal.
        /// 
        /// </para>
        /// <para>
        /// 
        /// Click Ok.
        /// 
        /// </para>
        /// <para>
        /// 
        /// Close Registry Editor.
        /// 
        /// </para>
        /// </summary>
        public static bool DisableAutoUpdates
        {
            get
            {
                if (!DisableAutoUpdatesLoaded)
                {
                    // The Check method itself sets DisableAutoUpdatesLoaded; if that line is
                    // removed, the registry is read on every access.
                    _DisableAutoUpdates = CheckDisableAutoUpdates();
                }
                return _DisableAutoUpdates;
            }
        }

        /// <summary>
        /// 
        /// If true: dont run desktop duplicated VM check
        /// 
        /// <para>
        /// 
        /// --------------------  REGISTRY HOW-TO
        /// 
        /// </para>
        /// <para>
        /// 
        /// In the value name box, type DisableDesktopDuplicatorVMCheck.
        /// 
        /// </para>
        /// <para>
        /// 
        /// In the value data box, type 1.
        /// 
        /// </para>
        /// <para>
        /// 
        /// Specify whether you want to display the results as Hexadecimal or Decimal.
        /// 
        /// </para>
        /// <para>
        /// 
        /// Click Ok.
        /// 
        /// </para>
        /// <para>
        /// 
        /// Close Registry Editor.
        /// 
        /// </para>
        /// </summary>
        public static bool DisableDesktopDuplicatorVMCheck
        {
            get
            {
                if (!DisableDesktopDuplicatorVMCheckLoaded)
                {
                    _DisableDesktopDuplicatorVMCheck = CheckDisableDesktopDuplicatorVMCheck();
                }
                return _DisableDesktopDuplicatorVMCheck;
            }
        }

        /// <summary>
        /// 
        /// If true: use roaming instead of local appdata
        /// 
        /// <para>
        /// 
        /// --------------------  REGISTRY HOW-TO
        /// 
        /// </para>
        /// <para>
        /// 
        /// In the value name box, type UseRoamingFolder.
        /// 
        /// </para>
        /// <para>
        /// 
        /// In the value data box, type 1.
        /// 
        /// </para>
        /// <para>
        /// 
        /// Specify whether you want to display the results as Hexadecimal or Decimal.
        /// 
        /// </para>
        /// <para>
        /// 
        /// Click Ok.
        /// 
        /// </para>
        /// <para>
        /// 
        /// Close Registry Editor.
        /// 
        /// </para>
        /// </summary>
        public static bool UseRoamingFolder
        {
            get
            {
                if (!UseRoamingFolderLoaded)
                {
                    _UseRoamingFolder = CheckUseRoamingFolder();
                }
                return _UseRoamingFolder;
            }
        }

        /// <summary>
        /// 
        /// This is not localized - contact support for user changeable settings
        /// 
        /// </summary>
        /// <returns></returns>
        private static bool CheckDisableAutoUpdates()
        {
            // Set first, so even a failed or throwing lookup counts as loaded.
            DisableAutoUpdatesLoaded = true;

            string strDisableAutoUpdates = Read(RegistryRootKeys.HKEY_CURRENT_USER_AND_LOCAL_MACHINE, "Software" + "\\" + App.CompanyName + "\\" + "Ditto", "DisableAutoUpdates");
            bool valueOfDisableAutoUpdates = false;
            // A missing, unparsable or false value all give back the cached default (false); only
            // a value that parses as true changes the result, so this switch can only turn on.
            if (!ZaltefenWPFExtendedFunctionality.TryParseBool(strDisableAutoUpdates, _DisableAutoUpdates, out valueOfDisableAutoUpdates) || !valueOfDisableAutoUpdates)
                return _DisableAutoUpdates;
            return valueOfDisableAutoUpdates;
        }

        /// <summary>
        /// 
        /// This is not localized - contact support for user changeable settings
        /// 
        /// </summary>
        /// <returns></returns>
        private static bool CheckDisableDesktopDuplicatorVMCheck()
        {
            DisableDesktopDuplicatorVMCheckLoaded = true;

            string strDisableDesktopDuplicatorVMCheck = Read(RegistryRootKeys.HKEY_CURRENT_USER_AND_LOCAL_MACHINE, "Software" + "\\" + App.CompanyName + "\\" + "Ditto", "DisableDesktopDuplicatorVMCheck");
            // Same rule as above: only a value that parses as true has an effect.
            if (!ZaltefenWPFExtendedFunctionality.TryParseBool(strDisableDesktopDuplicatorVMCheck, out bool valueOfDisableDesktopDuplicatorVMCheck) || !valueOfDisableDesktopDuplicatorVMCheck)
                return _DisableDesktopDuplicatorVMCheck;
            return valueOfDisableDesktopDuplicatorVMCheck;
        }

        /// <summary>
        /// 
        /// This is not localized - contact support for user changeable settings
        /// 
        /// </summary>
        /// <returns></returns>
        private static bool CheckUseRoamingFolder()
        {
            UseRoamingFolderLoaded = true;

            string strUseRoamingFolder = Read(RegistryRootKeys.HKEY_CURRENT_USER_AND_LOCAL_MACHINE, "Software" + "\\" + App.CompanyName + "\\" + "Ditto", "UseRoamingFolder");
            // Only a value that parses as true switches to the roaming folder; anything else keeps
            // local.
            if (!ZaltefenWPFExtendedFunctionality.TryParseBool(strUseRoamingFolder, out bool valueOfUseRoamingFolder) || !valueOfUseRoamingFolder)
                return _UseRoamingFolder;
            return valueOfUseRoamingFolder;
        }
    }
}
