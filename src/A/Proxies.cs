using System;
using System.Text;

#pragma warning disable CS0649 // assigned by the binders through reflection

namespace A
{
    // The call proxies of PInvoke.cs and PInvokeS.cs: each X is a delegate field that the binders
    // fill at run time. No job calls them; they exist for the build.
    internal static class VU { internal static Func<RuntimeTypeHandle> X; }
    internal static class NU { internal static Func<RuntimeTypeHandle> X; }
    internal static class RU { internal static Func<int, Type[]> X; }
    internal static class UQ { internal static Func<int, string[]> X; }
    internal static class NL { internal static Func<int, int> X; }
    internal static class RL { internal static Func<int, string> X; }
    internal static class HG { internal static Func<string, string, bool, int> X; }
    internal static class GG { internal static Func<int, StringBuilder> X; }
    internal static class EG { internal static Func<StringBuilder, int> X; }
    internal static class OY { internal static Func<StringBuilder, string> X; }
    internal static class HW { internal static Func<string, Exception> X; }
    internal static class LB { internal static Func<string, string, string> X; }
    internal static class MG { internal static Func<bool> X; }
    internal static class JG { internal static Func<PInvokeS.IsDebuggerPresentProc, int> X; }
    internal static class QG { internal static Func<IntPtr, IntPtr, bool> X; }
    internal static class FG { internal static Func<PInvokeS.EnumWindowsProc, PInvokeS.EnumWindowsCallback, IntPtr, int> X; }
    internal static class DG
    {
        internal delegate int Call(PInvokeS.CheckRemoteDebuggerPresentProc proc, IntPtr process, ref int present);
        internal static Call X;
    }
}
