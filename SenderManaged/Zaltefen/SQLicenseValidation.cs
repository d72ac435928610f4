/*
 * Stores the callback and allocates a normal GCHandle to itself in the constructor, keeping the
 * handle's pointer as selfContext. The handle keeps the instance reachable for as long as it is
 * held. SetUseQAEndpoints sets a static native flag that applies to the whole process, not to this
 * instance.
 */
using System;
using System.Runtime.InteropServices;


using Zaltefen;

namespace Zaltefen
{
    public class SQLicenseValidation
    {
        private ISQLicenseValidationCallback callback;
        private GCHandle voidContextHandle;
        private unsafe void *selfContext;
        unsafe public SQLicenseValidation(ISQLicenseValidationCallback callback)
        {
            this.callback = callback;
            GCHandle contextHandle = GCHandle.Alloc(this);
            voidContextHandle = contextHandle;
            IntPtr intPtrContext = GCHandle.ToIntPtr(voidContextHandle);
            this.selfContext = intPtrContext.ToPointer();
        }
        
        public void SetUseQAEndpoints(bool useQAEndpoints)
        {
            Module1.APRFSetUseQAEndpoints(useQAEndpoints);
        }

        public ISQLicenseValidationCallback GetNativeCallback()
        {
            return this.callback;
        }
    }
}
