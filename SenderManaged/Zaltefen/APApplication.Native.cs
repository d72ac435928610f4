/*
 * Builds a managed tree of applications and their windows from a native record by copying each
 * field, visiting each child recursively.
 */
using System;
using System.Collections.Generic;

namespace Zaltefen
{
    public sealed partial class APApplication
    {
        /// <summary>
        /// Copies the native record; its child windows become children with this as their parent.
        /// </summary>
        unsafe public APApplication(Zaltefen.Native.APApplication* application, APApplication parent)
        {
            this.processID = application->processID;
            this.name = Module1.FromNativeString(application->name);
            this.windowName = Module1.FromNativeString(application->windowName);
            // The icon and window handle stay as raw native pointers and are not copied.
            this.iconPointer = new IntPtr(application->icon);
            this.hwndPointer = new IntPtr(application->hwnd);
            this.parent = parent;
            this.children = new List<APApplication>();
            for (int i = 0; i < application->childCount; ++i)
            {
                // Each child gets this object as its parent, so the tree can be walked both ways.
                this.children.Add(new APApplication(&application->children[i], this));
            }
        }
    }
}
