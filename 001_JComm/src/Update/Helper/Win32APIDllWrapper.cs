/*
 * Declares two kernel32 imports: SetDllDirectory, which adds a folder to the DLL search path, and
 * QueryFullProcessImageName, which writes a process's full executable path into the given buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Update.Helper
{

    public class Win32APIDllWrapper
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetDllDirectory(string lpPathName);

        [DllImport("Kernel32.dll")]
        public static extern uint QueryFullProcessImageName(IntPtr hProcess, uint flags, StringBuilder text, out uint size);

    }
}
