/*
 * Returns paths of pictures the user chooses. In the Windows player or editor it opens the native
 * open-file dialog through comdlg32, and a cancelled dialog simply yields an empty list; only if
 * that call throws, or on other platforms, does it read the clipboard, one line per candidate
 * path. Windows allocates unmanaged buffers for the result and filter, parses the dialog's
 * null-separated output into full paths, and frees both buffers on every exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Modding.Bench
{
    /// <summary>
    /// File pickers on the platforms that can offer one. Elsewhere, or when the
    /// dialog fails, the existing file paths found on the clipboard.
    /// </summary>
    public static class BenchFilePick
    {
        public static bool HasWindow => Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor;

        public static List<string> Pictures(string title)
        {
            List<string> found = new List<string>();
            if (HasWindow)
            {
                try
                {
                    // The filter is display name and pattern, each null-terminated, with an extra
                    // null ending the list.
                    Windows(title, "Pictures (*.png;*.jpg;*.jpeg)\0*.png;*.jpg;*.jpeg\0\0", found);
                    // Returns even when the user cancelled and nothing was found; the clipboard is
                    // read only after an exception.
                    return found;
                }
                catch (Exception)
                {
                    // Drops anything gathered before the failure so the clipboard results stand
                    // alone.
                    found.Clear();
                }
            }
            foreach (string line in (GUIUtility.systemCopyBuffer ?? "").Split('\n'))
            {
                string path = line.Trim().Trim('"');
                if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    path = Uri.UnescapeDataString(path.Substring(7));
                }
                if (path.Length > 0 && path.Length < 1024 && File.Exists(path))
                {
                    found.Add(path);
                }
            }
            return found;
        }

        private static void Windows(string title, string filter, List<string> found)
        {
            // 65536 bytes for the returned names, which nMaxFile states as 32768 UTF-16
            // characters.
            IntPtr buf = Marshal.AllocHGlobal(1 << 16);
            IntPtr flt = Marshal.StringToHGlobalUni(filter);
            try
            {
                // Zeroing the start makes the first string empty, so the dialog opens with no
                // preset file name.
                Marshal.WriteInt32(buf, 0);
                OpenFileName ofn = new OpenFileName
                {
                    hwndOwner = GetActiveWindow(),
                    lpstrFilter = flt,
                    nFilterIndex = 1,
                    lpstrFile = buf,
                    nMaxFile = (1 << 16) / 2,
                    lpstrTitle = title,
                    Flags = 0x80000 | 0x1000 | 0x200 | 0x800 | 0x00008 | 0x4
                };
                // The native call reads the struct size from this field, so it is set once the
                // struct is built.
                ofn.lStructSize = Marshal.SizeOf(ofn);
                if (!GetOpenFileNameW(ref ofn))
                {
                    return;
                }
                List<string> parts = new List<string>();
                // Walks consecutive null-terminated UTF-16 strings, advancing (length + 1) * 2
                // bytes, until an empty string marks the double null at the end.
                for (IntPtr next = buf; ; )
                {
                    string one = Marshal.PtrToStringUni(next);
                    if (string.IsNullOrEmpty(one))
                    {
                        break;
                    }
                    parts.Add(one);
                    next = IntPtr.Add(next, (one.Length + 1) * 2);
                }
                // A single string is a full path; several are a folder then names in it, so
                // ["C:\pics", "a.png", "b.png"] gives C:\pics\a.png and C:\pics\b.png.
                if (parts.Count == 1)
                {
                    found.Add(parts[0]);
                    return;
                }
                for (int i = 1; i < parts.Count; i++)
                {
                    found.Add(Path.Combine(parts[0], parts[i]));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
                Marshal.FreeHGlobal(flt);
            }
        }

        /// <summary>
        /// Sequential Unicode layout keeps the fields in the native structure's order, with the
        /// title marshalled as a wide string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OpenFileName
        {
            public int lStructSize;
            public IntPtr hwndOwner;
            public IntPtr hInstance;
            public IntPtr lpstrFilter;
            public IntPtr lpstrCustomFilter;
            public int nMaxCustFilter;
            public int nFilterIndex;
            public IntPtr lpstrFile;
            public int nMaxFile;
            public IntPtr lpstrFileTitle;
            public int nMaxFileTitle;
            public IntPtr lpstrInitialDir;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpstrTitle;
            public int Flags;
            public short nFileOffset;
            public short nFileExtension;
            public IntPtr lpstrDefExt;
            public IntPtr lCustData;
            public IntPtr lpfnHook;
            public IntPtr lpTemplateName;
            public IntPtr pvReserved;
            public int dwReserved;
            public int FlagsEx;
        }

        [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetOpenFileNameW(ref OpenFileName ofn);

        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();
    }
}
