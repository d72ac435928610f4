/*
 * Disposable nodes that own unmanaged buffers. NativeBufferHandle frees its byte array with
 * DeleteArray. HGlobalUnicodeString allocates a UTF-16 copy of a string in HGlobal memory, writes
 * its address to the caller's pointer and frees it on disposal. Both classes free their buffer the
 * same way whether or not the disposing flag is set.
 */
using System;
using System.Runtime.InteropServices;

namespace msclr.interop
{
    internal unsafe class NativeBufferHandle : context_node_base, IDisposable
    {
        private sbyte* _ptr;

        private void cleanup()
        {
            Module1.DeleteArray(_ptr);
        }

        private void actual_cleanup()
        {
            Module1.DeleteArray(_ptr);
        }

        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                Module1.DeleteArray(_ptr);
            }
            else
            {
                actual_cleanup();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal unsafe class HGlobalUnicodeString : context_node_base, IDisposable
    {
        private IntPtr _ip;

        /// <summary>
        /// The pointer written to the caller is valid only until Dispose; a null string gives
        /// IntPtr.Zero and a null pointer.
        /// </summary>
        public HGlobalUnicodeString(char** _to_object, string _from_object)
        {
            _ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)_ip.ToPointer();
        }

        private void cleanup()
        {
            actual_cleanup();
        }

        private void actual_cleanup()
        {
            // A zero handle is skipped, so a node built from a null string frees nothing.
            if (_ip != IntPtr.Zero)
                Marshal.FreeHGlobal(_ip);
        }

        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                actual_cleanup();
            }
            else
            {
                actual_cleanup();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
