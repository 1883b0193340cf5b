/*
 * Enables privileges on the current process token through advapi32 calls, and declares the
 * registry load and unload entry points. SetPrivileges turns on the shutdown, backup and restore
 * privileges one at a time. Each SetPrivilege call opens the token, looks up the privilege's LUID,
 * and enables it with a one-entry TOKEN_PRIVILEGES. The first failing step throws, and privileges
 * enabled by earlier calls stay enabled.
 */
using System;
using System.Runtime.InteropServices;

namespace RegCompact
{
    public class Permissions
    {
        /// <summary>
        /// Access rights requested from OpenProcessToken: adjust plus query.
        /// </summary>
        public const int TOKEN_ADJUST_PRIVILEGES = 32;
        public const int TOKEN_QUERY = 8;
        /// <summary>
        /// Attribute flag that turns a privilege on in AdjustTokenPrivileges.
        /// </summary>
        public const int SE_PRIVILEGE_ENABLED = 2;
        /// <summary>
        /// Predefined HKEY_USERS handle value.
        /// </summary>
        public const uint HKEY_USERS = 0x80000003;

        [DllImport("advapi32.dll",EntryPoint="OpenProcessToken",
            CharSet=CharSet.Auto)]
        public static extern int OpenProcessToken(int ProcessHandle,
            int DesiredAccess, ref int tokenhandle);

        [ DllImport( "kernel32.dll", EntryPoint="GetCurrentProcess", 
             CharSet=CharSet.Auto)]
        public static extern int GetCurrentProcess();
      
        /// <summary>
        /// 64-bit locally unique identifier held as two 32-bit halves in native order.
        /// </summary>
        [ StructLayout( LayoutKind.Sequential ) ]
        public struct LUID
        {
            public int LowPart;
            public int HighPart;
        }

        [ DllImport( "advapi32.dll",EntryPoint="LookupPrivilegeValue", 
             CharSet=CharSet.Auto)]
        public static extern int LookupPrivilegeValue(string lpsystemname, 
            string lpname, [ MarshalAs(UnmanagedType.Struct) ] 
            ref LUID lpLuid);


        /// <summary>
        /// Fixed one-entry layout; it matches the native structure only while PrivilegeCount is 1.
        /// </summary>
        [ StructLayout( LayoutKind.Sequential ) ]
        public struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public LUID Luid;
            public int Attributes;
        }

        [ DllImport( "advapi32.dll", EntryPoint="AdjustTokenPrivileges",
             CharSet=CharSet.Auto)]
        public static extern int AdjustTokenPrivileges(int tokenhandle,
            int disableprivs, [ MarshalAs(UnmanagedType.Struct) ] 
            ref TOKEN_PRIVILEGES Newstate, 
            int bufferlength, int PreviousState, int Returnlength);

        [ DllImport( "advapi32.dll",
             CharSet=CharSet.Auto,
             SetLastError=true)]
        public static extern int RegLoadKey( uint hKey, 
             string lpSubKey,
            string lpFile );

		[ DllImport( "advapi32.dll",
             CharSet=CharSet.Auto,
             SetLastError=true)]
        public static extern int RegUnLoadKey( uint hKey, 
             string lpSubKey );

        public string shortname;

        static void SetPrivilege(string privilege)
        {
            int tokenHandle=0;
            int ret;
            TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES();
            LUID Luid = new LUID();

            ret = OpenProcessToken(GetCurrentProcess(),
                TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref tokenHandle );
            if (ret == 0)
            {
                throw new Exception( "OpenProcessToken For Privilege <" +
                    privilege + "> Failed");
            }

            // A null system name looks the privilege up on the local machine.
            ret = LookupPrivilegeValue(null, privilege, ref Luid);
            if (ret == 0)
            {
                throw new Exception( "LookupPrivilegeValue For Privilege <" + 
                    privilege + "> Failed");
            }

            tp.PrivilegeCount = 1;
            tp.Attributes = SE_PRIVILEGE_ENABLED;
            tp.Luid = Luid;

            // Passing 0 for the disable flag applies the given state instead of disabling every
            // privilege.
            ret = AdjustTokenPrivileges( tokenHandle, 0, ref tp,
                1024, 0, 0);
            if (ret == 0)
            {
                throw new Exception( "AdjustTokenPrivileges For Privilege <" + 
                    privilege + "> Failed");
            }
        }

        /// <summary>
        /// Call before saving or replacing hives: RegSaveKey needs the backup privilege and
        /// RegReplaceKey needs the restore privilege.
        /// </summary>
        public static void SetPrivileges()
        {
            SetPrivilege( "SeShutdownPrivilege" );
            SetPrivilege( "SeBackupPrivilege");
            SetPrivilege( "SeRestorePrivilege" );
        }

    }
}
