/*
 * Wraps a native C/Migemo handle. The constructor opens the dictionary, checks that it loaded and
 * installs EscapeChar as the callback that writes each pattern character. GetPattern sends a
 * zero-terminated UTF-8 query, copies the returned C string and hands it back to the library.
 * Dispose closes the handle once.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Ralvovel.Utilities
{
    /// <summary>Turns romaji into a .NET regular expression that also matches kana and kanji, through C/Migemo.</summary>
    public class Migemo : Component
    {
        private const string Library = "libmigemo.so.1";

        /// <summary>
        /// The delegate is held in a static field so the garbage collector does not collect it
        /// while native code keeps its function pointer.
        /// </summary>
        private static readonly Int2Char Escape = EscapeChar;

        private IntPtr handle;

        /// <exception cref="FileNotFoundException">The dictionary cannot be loaded.</exception>
        /// <exception cref="DllNotFoundException">There is no C/Migemo library.</exception>
        public Migemo(string dictionary)
        {
            handle = migemo_open(dictionary);
            if (migemo_is_enable(handle) == 0)
            {
                // The handle is closed here because the caller gets no object to dispose when the
                // constructor throws.
                migemo_close(handle);
                handle = IntPtr.Zero;
                throw new FileNotFoundException("Cannot load the Migemo dictionary.", dictionary);
            }
            migemo_setproc_int2char(handle, Escape);
        }

        public string GetPattern(string query)
        {
            // The terminator is appended by hand because a byte[] is passed as is, with no
            // trailing zero.
            IntPtr result = migemo_query(handle, Encoding.UTF8.GetBytes(query + "\0"));
            try
            {
                int length = 0;
                // The result is a C string with no length, so its zero byte is searched for; the
                // bytes are decoded as UTF-8 because EscapeChar writes UTF-8.
                while (Marshal.ReadByte(result, length) != 0)
                {
                    length++;
                }
                byte[] bytes = new byte[length];
                Marshal.Copy(result, bytes, 0, length);
                return Encoding.UTF8.GetString(bytes);
            }
            finally
            {
                // The result is returned to the library even when copying or decoding throws.
                migemo_release(handle, result);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The zero check lets Dispose run more than once without closing the handle twice.
            if (handle != IntPtr.Zero)
            {
                migemo_close(handle);
                handle = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Writes a character of the pattern as UTF-8. C/Migemo escapes only the metacharacters of Vim and Emacs
        /// by default, so (, [, +, ? and the like would be operators in .NET.
        /// </summary>
        private static int EscapeChar(uint code, IntPtr output)
        {
            string text = char.ConvertFromUtf32((int)code);
            // Example: code 0x28 '(' gives the two bytes of "\(", while a kana gives only its own
            // UTF-8 bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(code < 0x80 && @"\.*+?|^$()[]{}-#".IndexOf((char)code) >= 0 ? "\\" + text : text);
            // With a null output pointer nothing is written and only the byte count is returned.
            if (output != IntPtr.Zero)
            {
                Marshal.Copy(bytes, 0, output, bytes.Length);
            }
            return bytes.Length;
        }

        /// <summary>
        /// Cdecl matches the calling convention of the C library.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Int2Char(uint code, IntPtr output);

        [DllImport(Library)]
        private static extern IntPtr migemo_open(string dictionary);

        [DllImport(Library)]
        private static extern void migemo_close(IntPtr migemo);

        [DllImport(Library)]
        private static extern int migemo_is_enable(IntPtr migemo);

        [DllImport(Library)]
        private static extern IntPtr migemo_query(IntPtr migemo, byte[] query);

        [DllImport(Library)]
        private static extern void migemo_release(IntPtr migemo, IntPtr result);

        [DllImport(Library)]
        private static extern void migemo_setproc_int2char(IntPtr migemo, Int2Char proc);
    }
}
