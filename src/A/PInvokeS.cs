using System;
using System.Runtime.InteropServices;
using System.Text;

namespace A
{
    /// <summary>
    /// Checks whether the current process is being debugged. CheckDebugger turns a positive result
    /// into an exception.
    /// </summary>
    internal class PInvokeS
    {
        /// <summary>
        /// Set by EnumWindowCallback while windows are enumerated and read by IsDebugged
        /// afterwards. It is static, so concurrent IsDebugged calls share it.
        /// </summary>
        private static bool debuggerWindowFound;
        [DllImport("kernel32.dll", EntryPoint = "SetLastError", ExactSpelling = true)]
        internal static extern void SetLastError(uint p0);
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", ExactSpelling = true)]
        internal static extern int CloseHandle(IntPtr hObject);
        [DllImport("kernel32.dll", EntryPoint = "OpenProcess", ExactSpelling = true)]
        internal static extern IntPtr OpenProcess(uint p0, int p1, uint p2);
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcessId", ExactSpelling = true)]
        internal static extern uint GetCurrentProcessId();
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr LoadLibrary(string lpLibFileName);
        /// <summary>
        /// Each GetProcAddress import marshals the returned pointer straight into its own delegate
        /// type. That delegate's signature must match the exported function. A pointer that is not
        /// found gives null, which is why callers test for null.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi)]
        internal static extern QueryInformationProcessProc GetQueryInformationProcess(IntPtr hModule, string lpProcName);
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi)]
        internal static extern QueryDebugPortProc GetQueryDebugPort(IntPtr hModule, string lpProcName);
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi)]
        internal static extern CheckRemoteDebuggerPresentProc GetCheckRemoteDebuggerPresent(IntPtr hModule, string lpProcName);
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi)]
        internal static extern IsDebuggerPresentProc GetIsDebuggerPresent(IntPtr hModule, string lpProcName);
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi)]
        internal static extern OutputDebugStringProc GetOutputDebugString(IntPtr hModule, string lpProcName);
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi)]
        internal static extern EnumWindowsProc GetEnumWindows(IntPtr hModule, string lpProcName);
        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Auto)]
        internal static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
        /// <summary>
        /// Called once for each top-level window. It compares the window's class name with every
        /// entry of the array. Per EnumWindows, a nonzero return continues the enumeration and zero
        /// stops it.
        /// </summary>
        private static int EnumWindowCallback(IntPtr hWnd, IntPtr lParam)
        {
            string[] array;
            string text;

            array = UQ.X(NL.X(7684));
            array[NL.X(7688)] = RL.X(17756);
            text = GetWindowClassName(hWnd);
            for (int i = NL.X(7692); i < array.Length; i += NL.X(7708))
            {
                string text2 = array[i];
                if (HG.X(text, text2, NL.X(7696) != 0) == 0)
                {
                    debuggerWindowFound = NL.X(7700) != 0;
                    return NL.X(7704);
                }
            }
            return NL.X(7712);
        }
        /// <summary>
        /// GetClassName truncates a class name that is longer than the buffer's capacity.
        /// </summary>
        internal static string GetWindowClassName(IntPtr p0)
        {
            StringBuilder stringBuilder;

            stringBuilder = GG.X(NL.X(7716));
            GetClassName(p0, stringBuilder, EG.X(stringBuilder));
            return OY.X(stringBuilder);
        }
        internal static void CheckDebugger()
        {
            if (IsDebugged())
            {
                string text = RL.X(17771);
                throw HW.X(LB.X(RL.X(17788), text));
            }
        }
        /// <summary>
        /// Checks run in sequence and the first positive one returns. Any exception escaping the
        /// inner checks is swallowed and falls through to the final return.
        /// </summary>
        internal static bool IsDebugged()
        {
            try
            {
                if (MG.X())
                {
                    return NL.X(7720) != 0;
                }

                IntPtr hModule = LoadLibrary(RL.X(17915));
                IsDebuggerPresentProc isDebuggerPresent = GetIsDebuggerPresent(hModule, RL.X(17940));
                if (isDebuggerPresent != null && JG.X(isDebuggerPresent) != 0)
                {
                    return NL.X(7724) != 0;
                }

                uint processId = GetCurrentProcessId();
                IntPtr intPtr = OpenProcess((uint)NL.X(7728), NL.X(7732), processId);
                if (QG.X(intPtr, IntPtr.Zero))
                {
                    // The finally block closes the process handle even when the remote check
                    // returns early.
                    try
                    {
                        CheckRemoteDebuggerPresentProc checkRemoteDebugger = GetCheckRemoteDebuggerPresent(hModule, RL.X(17975));
                        if (checkRemoteDebugger != null)
                        {
                            int num = NL.X(7736);
                            // Both the call result and the flag it writes must be nonzero. If the
                            // call fails, num keeps its initial value.
                            if (DG.X(checkRemoteDebugger, intPtr, ref num) != 0 && num != 0)
                            {
                                return NL.X(7740) != 0;
                            }
                        }
                    }
                    finally
                    {
                        CloseHandle(intPtr);
                    }
                }
                bool flag = NL.X(7744) != 0;
                try
                {
                    // Only an exception from this call changes the flag. The return value is
                    // ignored.
                    int num = CloseHandle(new IntPtr(NL.X(7748)));
                }
                catch
                {
                    flag = NL.X(7752) != 0;
                }
                if (flag)
                {
                    return NL.X(7756) != 0;
                }
                try
                {
                    IntPtr hModule2 = LoadLibrary(RL.X(18028));
                    EnumWindowsProc enumWindows = GetEnumWindows(hModule2, RL.X(18049));
                    if (enumWindows != null)
                    {
                        // Reset before enumerating so that a result from an earlier call cannot
                        // carry over.
                        debuggerWindowFound = NL.X(7760) != 0;
                        // The enumeration is synchronous, so debuggerWindowFound is final once
                        // this call returns.
                        FG.X(enumWindows, new EnumWindowsCallback(EnumWindowCallback), IntPtr.Zero);
                        if (debuggerWindowFound)
                        {
                            return NL.X(7764) != 0;
                        }
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }
            return NL.X(7768) != 0;
        }
        /// <summary>
        /// Sequential layout keeps the field order of the native structure. Being a class, it is
        /// passed by reference to QueryInformationProcessProc.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class ProcessBasicInformation
        {
            internal IntPtr ExitStatus;
            internal IntPtr PebBaseAddress;
            internal IntPtr AffinityMask;
            internal IntPtr BasePriority;
            internal IntPtr UniqueProcessId;
            internal IntPtr InheritedFromUniqueProcessId;
        }
        internal delegate void OutputDebugStringProc([MarshalAs(UnmanagedType.LPStr)] string lpOutputString);
        internal delegate int QueryInformationProcessProc(IntPtr ProcessHandle, int ProcessInformationClass, PInvokeS.ProcessBasicInformation ProcessInformation, uint ProcessInformationLength, out uint ReturnLength);
        internal delegate int QueryDebugPortProc(IntPtr ProcessHandle, int ProcessInformationClass, out uint debugPort, uint ProcessInformationLength, out uint ReturnLength);
        internal delegate int EnumWindowsCallback(IntPtr wnd, IntPtr lParam);
        internal delegate int CheckRemoteDebuggerPresentProc(IntPtr hProcess, ref int pbDebuggerPresent);
        internal delegate int EnumWindowsProc(PInvokeS.EnumWindowsCallback lpEnumFunc, IntPtr lParam);
        internal delegate int IsDebuggerPresentProc();
    }
}
