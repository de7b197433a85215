using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using ABB.Robotics.Paint.Logging;

/*************************************************************************************************
 * PROJECT: Inter-Client Interface (ICI) API for .NET Clients
 *
 * PURPOSE: .NET Utilities, shared across ICI .net.
 *
 *************************************************************************************************/
namespace ici
{
    /// <summary>
    /// Managed ICI.NET utility class.
    /// </summary>
    internal class util {
        /// <summary> Throw an exception if the specified message is not
        /// null. Also invokes LogIciRes(message) first if message != null. </summary>
        /// <param name="message"></param>
        internal static void ThrowIciRes(string message)
        {
            LogIciRes(message);
            if (message != null) {
                throw new Exception(message);
            }
        }

        /// <summary> Trace message (as an error) with prefix '** ici err **: '
        /// if the given message != null. </summary>
        /// <param name="message"></param>
        internal static void LogIciRes(string message)
        {
            if (message != null) {
                // Trace as an error
                LogMessage.Send(
                    Log.Severity.Error,
                    "** ici err ** : " + message);
            }
        }

        /// <summary> Convert the specified cstr pointer & log (as an error)
        /// with prefix '** ici err **: ' also invokes the push_cstr explicit
        /// conversion for cstr type. </summary>
        /// <param name="cstr"></param>
        internal static void LogIciRes(IntPtr cstr)
        {
            LogIciRes((string)(util.cstr)cstr);
        }

        /// <summary> Log exception - also triggers break int the
        /// debugger if it is attached. </summary>
        /// <param name="ex"></param>
        /// <param name="DbgBreak"></param>
        internal static void LogException(Exception ex, bool DbgBreak)
        {
            // Add exception info
            Log.Exception(ex);
            if (DbgBreak && Debugger.IsAttached)
                Debugger.Break();
        }

        #region C-String Marshalling
        internal class cstr {
            private readonly string m_str;
            private cstr(string str) { m_str = str; }
            public static implicit operator string(cstr cstr)
            { return cstr.m_str; }
            public static implicit operator cstr(String str)
            { return new cstr(str); }
            public static implicit operator cstr(IntPtr cptr)
            {
                unsafe {
                    return cptr == IntPtr.Zero ? null : new string((sbyte*)cptr);
                }
            }
            public static implicit operator sbyte[](cstr cstr)
            {
                sbyte[] inp_ptr = null;
                if (cstr.m_str != null) {
                    int len = cstr.m_str.Length;
                    inp_ptr = new sbyte[len + 1];
                    Buffer.BlockCopy(Encoding.ASCII.GetBytes(cstr.m_str), 0, inp_ptr, 0, len);
                    inp_ptr[len] = 0;
                }
                return inp_ptr;
            }
        }
        #endregion

        #region Pointer and Object Conversions
        internal class cookie_marshal {
            public static IntPtr MakePtr(Object obj)
            {
                return Marshal.GetIUnknownForObject(obj);
            }

            public static Object GetObject(IntPtr obj)
            {
                return Marshal.GetObjectForIUnknown(obj);
            }

            public static void FreePtr(IntPtr obj)
            {
                Marshal.Release(obj);
            }
        }
        #endregion
    } // util class
} // ici namespace
