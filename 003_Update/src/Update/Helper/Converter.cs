/*
 * Parses loose boolean text, and declares two kernel32 imports for setting the DLL search
 * directory and reading a process's full image path.
 */
using System;

namespace Update.Helper
{
    public class Converter
    {
        /// <summary>
        /// convert string to boolean
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool StringToBoolean(string value)
        {
            var result = false;
            var val = value.ToUpper();
            if (val == "TRUE" || val == "1" || val == "YES")
            {
                result = true;
            }
            return result;
        }
    }

    public class Win32APIDllWrapper
    {
        #region SetDllDirectory

        // http://msdn.microsoft.com/en-us/library/windows/desktop/ms686203(v=vs.85).aspx
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern bool SetDllDirectory(string lpPathName);

        //QueryFullProcessImageName
        [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
        public static extern uint QueryFullProcessImageName(IntPtr hProcess, uint flags, System.Text.StringBuilder text, out uint size);

        #endregion
    }
}
