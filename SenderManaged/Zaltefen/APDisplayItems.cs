/*
 * Static managed front for the native display and window lists. Most methods pass their arguments
 * straight to Module1, while GetDisplays and GetApplications build managed snapshots. Index-based
 * queries read the list as of the last UpdateDisplays, so callers refresh it first.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Zaltefen;

namespace Zaltefen
{
    public static class APDisplayItems
    { 
        public static void SetExtendedDisplayRunning(bool running) {
            Module1.APDisplayItemsSetExtendedDisplayRunning(running);
        }

        public static bool IsExtendedDisplayRunning() {
            return Module1.APDisplayItemsIsExtendedDisplayRunning();
        }
        
        public static void UpdateDisplays() {
            Module1.APDisplayItemsUpdateDisplays();
        }

        public static int GlobalMonitorCount() {
            return Module1.APDisplayItemsGlobalMonitorCount();
        }

        unsafe public static int MonitorForHWND(HWND__* hwnd) {
            return Module1.APDisplayItemsMonitorForHWND(hwnd);
        }
        
        public static int MonitorForRect(tagRECT rect) {
            return Module1.APDisplayItemsMonitorForRect(rect);
        }

        unsafe public static HMONITOR__* HandleForMonitorAtIndex(int idx) {
            return Module1.APDisplayItemsHandleForMonitorAtIndex(idx);
        }
        unsafe public static bool HasClippedContentForWindow(HWND__* window) {
            return Module1.APDisplayItemsHasClippedContentForWindow(window);
        }

        public static tagRECT RectForMonitorAtIndex(int idx) {
            return Module1.APDisplayItemsRectForMonitorAtIndex(idx);
        }
        
        unsafe public static void ResolutionForMonitorAtIndex(int idx, int* width, int* height) {
            Module1.APDisplayItemsResolutionForMonitorAtIndex(idx, width, height);
        }

        unsafe public static void GetExcludeList(int* winCount, void** winList, HWND__* selectedApp, int hideHostProcess) {
            // Any nonzero value means true.
            bool hideHost = hideHostProcess!=0;
            Module1.APDisplayItemsGetExcludeList(winCount, winList, selectedApp, hideHost);
        }

        /// <summary>
        /// Updates the native list and returns one snapshot per monitor.
        /// </summary>
        public static List<APDisplay> GetDisplays() {
            UpdateDisplays();
            List<APDisplay> displays = new List<APDisplay>();
            // The count is queried again on each pass, against the list refreshed just above.
            for (int i = 0; i < GlobalMonitorCount(); ++i) {
                displays.Add(new APDisplay(i));
            }
            return displays;
        }

        /// <summary>
        /// Applications with a main window, each with its windows as children.
        /// </summary>
        unsafe public static List<APApplication> GetApplications(bool logAppList) {
            int count = 0;
            Native.APApplication* list = Module1.APDisplayItemsCopyApplications(&count);
            List<APApplication> applications = new List<APApplication>();
            for (int i = 0; i < count; ++i) {
                // Each wrapper is built from a pointer into the native array while that array is
                // still alive.
                APApplication application = new APApplication(&list[i]);
                applications.Add(application);
                if (logAppList) {
                    // Writes a verbose line only when the caller asks for it.
                    Logger.V("APDisplayItems", "Application: " + application.Name + " (" + application.ProcessID + "), " + application.Children.Count + " window(s)");
                }
            }
            // The native array is released with its count after the loop, so no wrapper is built
            // from it afterwards.
            Module1.APDisplayItemsReleaseApplications(list, count);
            return applications;
        }
    }
}
