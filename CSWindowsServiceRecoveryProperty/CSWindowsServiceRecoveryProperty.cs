/*
 * Declares interop types for native Windows calls: a privilege entry, a service failure action
 * with its action kinds, the failure-actions flag and a single-privilege token structure. The
 * first and last use sequential layout, and the token structure packs its fields without padding.
 */
using System;
using System.Runtime.InteropServices;

namespace CSWindowsServiceRecoveryProperty
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct LUID_AND_ATTRIBUTES
    {
        public long Luid;
        public int Attributes;
    }

    internal struct SC_ACTION
    {
        public int Type;
        public int Delay;
    }

    internal enum SC_ACTION_TYPE
    {
        None = 0,
        RestartService = 1,
        RebootComputer = 2,
        Run_Command = 3
    }

    internal struct SERVICE_FAILURE_ACTIONS_FLAG
    {
        public bool fFailureActionsOnNonCrashFailures;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct TOKEN_PRIVILEGES
    {
        public uint PrivilegeCount;
        public CommonWin32.LUID Luid;
        public uint Attributes;
    }
}
