/*
 * Sequential 16-byte struct that stands for a native exception pointer. CopyFrom and Destroy pass
 * raw struct pointers to Module1 helpers, so the struct has to stay at a fixed address while they
 * run.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

using Zaltefen;
using System.Runtime;

#pragma warning disable 1591
#pragma warning disable 3021
#pragma warning disable 626

namespace std
{
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    internal struct exception_ptr
    {
        /// <summary>
        /// The long covers 8 bytes, and the declared size of 16 pads the rest.
        /// </summary>
        private long exceptionObject;

        [SpecialName]
        public unsafe static void CopyFrom(exception_ptr* target, exception_ptr* source)
        {
            Module1.__ExceptionPtrCopy(target, source);
        }

        [SpecialName]
        public unsafe static void Destroy(exception_ptr* target)
        {
            Module1.__ExceptionPtrDestroy(target);
        }
    }
}
