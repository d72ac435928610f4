/*
 * Read-only managed snapshot of one native application entry, with its windows as child entries, a
 * link to the parent, and icon and window handles kept boxed as ValueType. The public constructor
 * passes a null parent, so entries built from the top-level native list are roots.
 */
using System;
using System.Collections.Generic;

namespace Zaltefen
{
    public sealed partial class APApplication
    {
        private int processID;
        private string name;
        private string windowName;
        private List<APApplication> children;
        private ValueType iconPointer;
        private ValueType hwndPointer;
        private APApplication parent;

        unsafe public APApplication(Zaltefen.Native.APApplication* application) : this(application, null)
        {
        }

        public int ProcessID { get { return this.processID; } }
        public string Name { get { return this.name; } }
        public string WindowName { get { return this.windowName; } }
        public List<APApplication> Children { get { return this.children; } }
        public ValueType IconPointer { get { return this.iconPointer; } }
        public ValueType HwndPointer { get { return this.hwndPointer; } }
        public APApplication Parent { get { return this.parent; } }
    }
}
