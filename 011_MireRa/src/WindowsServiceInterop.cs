/*
 * Sets a service's failure recovery actions through the native ChangeServiceConfig2 call.
 * SetRecoveryAction expands one action and delay into three identical SC_ACTION entries and packs
 * them as pairs of ints into unmanaged memory. It then points a ServiceFailureActions structure at
 * that block, passes it by reference and frees the block after the call. FailureAction is the
 * managed holder for one entry.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace MireRa
{
    public class FailureAction
    {
        public FailureAction() { }

        public FailureAction(WindowsServiceInterop.RecoverAction actionType, int actionDelay)
        {
            Type  = actionType;
            Delay = actionDelay;
        }

        public WindowsServiceInterop.RecoverAction Type { get; set; }

        public int Delay { get; set; }
    }

    public static class WindowsServiceInterop
    {
        /// <summary>
        /// Info level 2 tells ChangeServiceConfig2 that the structure passed is the failure actions
        /// structure.
        /// </summary>
        private const int ServiceConfigFailureActions    = 2;
        private const int ErrorAccessDenied              = 5;

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2")]
        public static extern bool ChangeServiceFailureActions(IntPtr hService, int dwInfoLevel, [MarshalAs(UnmanagedType.Struct)] ref ServiceFailureActions lpInfo);
     
        [DllImport("kernel32.dll", SetLastError = false)]
        public static extern int GetLastError();




        public static bool SetRecoveryAction(IntPtr hService, RecoverAction recoverAction, TimeSpan actionDelay, TimeSpan resetPeriod)
        {
            // The same action and delay are repeated three times, one entry per successive
            // failure; a one-minute delay becomes 60000 ms.
            ArrayList actions = new ArrayList
            {
                new FailureAction(recoverAction, (int)actionDelay.TotalMilliseconds),
                new FailureAction(recoverAction, (int)actionDelay.TotalMilliseconds),
                new FailureAction(recoverAction, (int)actionDelay.TotalMilliseconds)
            };

            var cActions = actions.Count;

            // The number of int32 elemnts that we need to pass to the Marshal.Copy method

            // We struct pack is of a type int32[2] meaning that we have these 2 values pr struct
            // In addition we have 3 structs that we logically pass by value

            // So size would look something like:
            // 
            //   Action1(2) + Action2(2) + Action3(2) = 6

            var intOffsets = new int[cActions * 2];

            var count = 0;
            foreach (FailureAction entry in actions)
            {
                // Each entry writes its type and then its delay, following the field order of
                // SC_ACTION, so Restart with one minute writes 1 and 60000.
                intOffsets[count++] = (int)entry.Type;
                intOffsets[count++] = entry.Delay;
            }

            var actionsPtr = Marshal.AllocHGlobal(cActions * 8); // The size of a Win32 SC_ACTION structure is 8 bytes.
            Marshal.Copy(intOffsets, 0, actionsPtr, cActions * 2);

            var serviceFailureActions = new ServiceFailureActions
            {
                cActions       = 3,
                dwResetPeriod  = (int)resetPeriod.TotalSeconds,
                lpCommand      = null,
                lpRebootMsg    = null,
                lpsaActions    = Environment.Is64BitProcess ? new IntPtr(actionsPtr.ToInt64()) : new IntPtr(actionsPtr.ToInt32())
            };
            
            var result = ChangeServiceFailureActions(hService, ServiceConfigFailureActions, ref serviceFailureActions);
            
            // The block is freed only after the native call returns, because the structure holds a
            // raw pointer into it.
            Marshal.FreeHGlobal(actionsPtr);
            return result;
        }

        public enum RecoverAction
        {
            /// <summary>
            /// These values match the Win32 SC_ACTION type codes for none, restart, reboot and run
            /// command.
            /// </summary>
            None        = 0,
            Restart     = 1,
            Reboot      = 2,
            RunCommand  = 3
        }

        [StructLayout(LayoutKind.Sequential)]
        public class ScAction
        {
            /// <summary>
            /// Sequential layout of two 32-bit fields gives the 8-byte SC_ACTION shape.
            /// </summary>
            public int type;
            public uint dwDelay;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ServiceFailureActions
        {
            /// <summary>
            /// Field order must follow the native SERVICE_FAILURE_ACTIONS layout because the
            /// structure is marshalled by position; the strings go out as wide-character pointers.
            /// </summary>
            public int dwResetPeriod;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpRebootMsg;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpCommand;
            public int cActions;
            public IntPtr lpsaActions;
        }
    }
}
