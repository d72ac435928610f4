/*
 * Static logging front. Each one-letter method maps its LogLevel to the native level and passes
 * tag and message to SQLog, and SetLoggingLevel uses the same mapping to set the native level
 * through SQLogUpdateLevel. A value outside the five cases falls back to the default of the native
 * enum.
 */
using System;
using System.Runtime.InteropServices;
using Zaltefen;

namespace Zaltefen
{
    public class Logger
    {
        public static void D(string tag, string message)
        {
            LogMessage (LogLevel.D, tag, message);
        }

        public static void E(string tag, string message)
        {
            LogMessage(LogLevel.E, tag, message);
        }

        public static void I(string tag, string message)
        {
            LogMessage(LogLevel.I, tag, message);
        }

        public static void V(string tag, string message)
        {
            LogMessage(LogLevel.V, tag, message);
        }

        public static void W(string tag, string message)
        {
            LogMessage(LogLevel.W, tag, message);
        }
        
        public static void SetLoggingLevel(LogLevel level)
        {
            _SQLogLevel sqLevel;
            switch(level) {
                case LogLevel.W:
                    sqLevel = _SQLogLevel.SQLOG_LEVEL_WARNING;
                    break;
                case LogLevel.I:
                     sqLevel = _SQLogLevel.SQLOG_LEVEL_INFO;
                    break;
                case LogLevel.D:
                    sqLevel = _SQLogLevel.SQLOG_LEVEL_DEBUG;
                    break;
                case LogLevel.E:
                    sqLevel = _SQLogLevel.SQLOG_LEVEL_ERROR;
                    break;
                case LogLevel.V:
                    sqLevel = _SQLogLevel.SQLOG_LEVEL_VERBOSE;
                    break;
                default:
                     // Same fallback as in LogMessage, so an unknown level sets the default native
                     // level.
                     sqLevel = default(_SQLogLevel);
                    break;
            }           
            Module1.SQLogUpdateLevel(sqLevel);
        }
        
        unsafe private static void LogMessage(LogLevel level, string tag, string message)
        {
            _SQLogLevel sqLevel;
            switch (level) {
                case LogLevel.W:
                    sqLevel = _SQLogLevel.SQLOG_LEVEL_WARNING;
                    break;
                case LogLevel.I:
                    sqLevel = _SQLogLevel.SQLOG_LEVEL_INFO;
                    break;
                case LogLevel.D:
                    sqLevel = _SQLogLevel.SQLOG_LEVEL_DEBUG;
                    break;
                case LogLevel.E:
                    sqLevel = _SQLogLevel.SQLOG_LEVEL_ERROR;
                    break;
                case LogLevel.V:
                    sqLevel = _SQLogLevel.SQLOG_LEVEL_VERBOSE;
                    break;
                default:
                    sqLevel = default(_SQLogLevel);
                    break;
            }
            // Both strings are copied into ANSI buffers in unmanaged memory for the native call; a
            // null string gives a null pointer.
            IntPtr messageIntPtr = Marshal.StringToHGlobalAnsi(message);
            sbyte* messageChar = (sbyte *)messageIntPtr.ToPointer();
            IntPtr tagIntPtr = Marshal.StringToHGlobalAnsi(tag);
            sbyte* tagChar = (sbyte *)tagIntPtr.ToPointer();
            Module1.SQLog(sqLevel, tagChar, 0, 0, messageChar, 0);
            // The buffers are freed only after SQLog returns.
            Marshal.FreeHGlobal(messageIntPtr);
            Marshal.FreeHGlobal(tagIntPtr);
        }
    }
}
