/*
 * Fixed snapshot of one monitor, taken in the constructor from the native display list, holding
 * its name, handle, index, resolution and bounds. It does not follow later changes, and the list
 * must be refreshed before indices are used, as GetDisplays does.
 */
using System.Runtime.CompilerServices;
using Zaltefen;

namespace Zaltefen
{
    public sealed class APDisplay
    {
        private string name;
        unsafe private HMONITOR__* monitor;
        unsafe private HDC__* hdc;

        private int displayIndex;
        
        private int resolutionHeight;
        private int resolutionWidth;
        private bool isExtendedDisplay;

        private int rectLeft;
        private int rectRight;
        private int rectTop;
        private int rectBottom;

        /// <summary>
        /// Fills the snapshot from the native display list as of its last update.
        /// </summary>
        unsafe internal APDisplay(int index)
        {
            int width, height;
            tagRECT rect = APDisplayItems.RectForMonitorAtIndex(index);
            // Width and height are written by the native call through pointers to the two locals.
            APDisplayItems.ResolutionForMonitorAtIndex(index, &width, &height);
            this.name = Module1.FromNativeString(Module1.APDisplayItemsNameForMonitorAtIndex(index));
            this.monitor = APDisplayItems.HandleForMonitorAtIndex(index);
            this.displayIndex = index;
            this.resolutionWidth = width;
            this.resolutionHeight = height;
            this.rectLeft = rect.left;
            this.rectTop = rect.top;
            this.rectRight = rect.right;
            this.rectBottom = rect.bottom;
        }

        public string Name {get {return this.name;} }
        unsafe public HMONITOR__* Monitor {get { return this.monitor; }}
        unsafe public HDC__* DirectContext {get { return this.hdc; }}
        public int DisplayIndex {get {return this.displayIndex;} }
        public int ResolutionHeight {get {return this.resolutionHeight;} }
        public int ResolutionWidth { get { return this.resolutionWidth; } }
        public bool IsExtendedDisplay { get { return this.isExtendedDisplay; } }
    }
}
