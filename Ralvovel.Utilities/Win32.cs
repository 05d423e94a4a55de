/*
 * Gives managed replacements for native window, sound, drive and file-mask calls, built on Windows
 * Forms, SystemSounds and DriveInfo. PathMatchSpec splits its masks and hands each one to the
 * recursive Match. SetActiveWindow combines GetForegroundWindow and SetForegroundWindow. The hot
 * key and MCI methods only return a fixed failure result.
 */
using System;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Windows.Forms;

namespace Ralvovel.Utilities
{
    /// <summary>Managed stand-ins for the Win32 calls the application makes.</summary>
    public static class Win32
    {
        /// <summary>Whether name matches one of the ';'-separated masks ('*', '?', any case; "*.*" matches every name).</summary>
        public static bool PathMatchSpec(string name, string spec)
        {
            // Each piece is trimmed, so "*.txt; *.log" tests both masks, while an empty piece
            // matches only an empty name.
            foreach (string piece in spec.Split(';'))
            {
                string mask = piece.Trim();
                if (mask == "*.*" || Match(name, 0, mask, 0))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches name from position i against mask from position j. A '*' tries every split, from
        /// matching nothing up to the rest of the name. For "Readme.TXT" and "*.txt", the recursion
        /// with i = 6 compares ".TXT" to ".txt" without case and succeeds.
        /// </summary>
        private static bool Match(string name, int i, string mask, int j)
        {
            for (; j < mask.Length; i++, j++)
            {
                if (mask[j] == '*')
                {
                    for (; i <= name.Length; i++)
                    {
                        if (Match(name, i, mask, j + 1))
                        {
                            return true;
                        }
                    }
                    return false;
                }
                // The length check comes first so name[i] is never read past the end, and '?'
                // needs exactly one character.
                if (i == name.Length || (mask[j] != '?' && char.ToUpperInvariant(mask[j]) != char.ToUpperInvariant(name[i])))
                {
                    return false;
                }
            }
            // The mask is used up, so the match holds only if the name is too: "ab" fails against
            // "a".
            return i == name.Length;
        }

        /// <summary>The handle of the top-level form that is active or holds the focus, or zero.</summary>
        public static IntPtr GetForegroundWindow()
        {
            Form form = Form.ActiveForm ?? Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.ContainsFocus);
            return form == null ? IntPtr.Zero : form.TopLevelControl.Handle;
        }

        public static bool SetForegroundWindow(IntPtr handle)
        {
            // A handle with no Form behind it returns false and activates nothing.
            Form form = Control.FromHandle(handle) as Form;
            if (form != null)
            {
                form.Activate();
            }
            return form != null;
        }

        /// <summary>Activates the form of the handle and returns the one active before.</summary>
        public static IntPtr SetActiveWindow(IntPtr handle)
        {
            // The previous window is read before activating, otherwise the new one would be
            // returned.
            IntPtr previous = GetForegroundWindow();
            SetForegroundWindow(handle);
            return previous;
        }

        public static bool MessageBeep(MessageBeep type)
        {
            // MB_ICONASTERISK has the same value as Asterisk, so both play the asterisk sound.
            // MB_OK and any other value play the plain beep, and the result is true in every case.
            switch (type)
            {
                case Utilities.MessageBeep.Error:
                    SystemSounds.Hand.Play();
                    break;
                case Utilities.MessageBeep.Asterisk:
                    SystemSounds.Asterisk.Play();
                    break;
                default:
                    SystemSounds.Beep.Play();
                    break;
            }
            return true;
        }

        public static void ReduceWorkingSet()
        {
            GC.Collect();
        }

        /// <summary>System-wide hot keys do not exist here.</summary>
        public static bool RegisterHotKey(IntPtr handle, int id, ModifierKeys modifiers, Keys key)
        {
            return false;
        }

        public static bool UnregisterHotKey(IntPtr handle, int id)
        {
            return false;
        }

        /// <summary>The drives: on Unix, the mount points.</summary>
        public static string[] GetLogicalDrives()
        {
            return DriveInfo.GetDrives().Select(drive => drive.Name).ToArray();
        }

        public static bool GetVolumeInformation(string root, out string label, out string fileSystem)
        {
            // Both outputs are set first so they are assigned on the failure path. If DriveFormat
            // throws after the label was read, label keeps that label and fileSystem stays empty.
            label = fileSystem = "";
            try
            {
                DriveInfo drive = new DriveInfo(root);
                label = drive.VolumeLabel;
                fileSystem = drive.DriveFormat;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>There is no MCI: returns MCIERR_INVALID_DEVICE_NAME.</summary>
        public static int MciSendString(string command, StringBuilder result, int length, IntPtr callback)
        {
            return 263;
        }
    }

    public enum MessageBeep : uint
    {
        MB_OK = 0,
        Error = 0x10,
        Asterisk = 0x40,
        MB_ICONASTERISK = 0x40,
    }

    /// <summary>
    /// The flags combine, so Control | Shift is 6.
    /// </summary>
    [Flags]
    public enum ModifierKeys
    {
        None = 0,
        Alt = 1,
        Control = 2,
        Shift = 4,
        Win = 8,
    }
}
