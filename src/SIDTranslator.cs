/*
 * Resolves a SID string such as "S-1-5-18" to an account name. GetName first converts the string
 * with ConvertStringSidToSid. If that fails or throws, it falls back to ConvertSid, which parses
 * the parts itself and builds the SID with AllocateAndInitializeSid. A zero pointer from the
 * fallback marks a logon SID and short-circuits to "Logon SID". Otherwise LookupAccountSid runs
 * twice, first to learn the buffer sizes and then to fill them, and the SID memory is freed before
 * the name is returned.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RegCompact {
	public class SIDTranslator
    {
        /// <summary>
        /// Six authority bytes held inline, most significant first, as the native structure
        /// expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi )]
          public struct SID_IDENTIFIER_AUTHORITY
          {
             [MarshalAs(UnmanagedType.ByValArray,  SizeConst=6)]
             public byte[] Value;
          }

        /// <summary>
        /// The size arguments are passed by reference so that the first call can report the lengths
        /// the second call needs.
        /// </summary>
        [DllImport( "advapi32.dll", EntryPoint="LookupAccountSid",
            CharSet=CharSet.Auto, SetLastError=true)]
          private static extern bool LookupAccountSid
          (
            [In, MarshalAs(UnmanagedType.LPTStr)] 
            string systemName, 
            IntPtr pSid,
            [Out, MarshalAs(UnmanagedType.LPTStr)] 
            StringBuilder name, 
            ref int cbName,
            StringBuilder referencedDomainName,
            ref int cbReferencedDomainName,
            out int use
          );

        [DllImport("advapi32.dll", EntryPoint = "LookupAccountName",
          CharSet=CharSet.Auto, SetLastError=true)]
        public static extern bool LookupAccountName
        (
          [In, MarshalAs(UnmanagedType.LPTStr)] 
            string systemName,
          [In, MarshalAs(UnmanagedType.LPTStr)] 
            string accountName,
          IntPtr sid,
          ref int cbSid,
          StringBuilder referencedDomainName,
          ref int cbReferencedDomainName,
          out int use
        );

        [ DllImport( "advapi32.dll", EntryPoint="ConvertSidToStringSid",
                CharSet=CharSet.Auto, SetLastError=true )]
        internal static extern bool ConvertSidToStringSid
        (
            IntPtr sid, 
            [In, Out, MarshalAs(UnmanagedType.LPTStr)] 
            ref string pStringSid
        );

        [ DllImport( "advapi32.dll", EntryPoint="AllocateAndInitializeSid")]
            public static extern int AllocateAndInitializeSid
            (
                ref SID_IDENTIFIER_AUTHORITY pIdentifierAuthority,
                byte nSubAuthorityCount,
                int nSubAuthority0,
                int nSubAuthority1,
                int nSubAuthority2,
                int nSubAuthority3,
                int nSubAuthority4,
                int nSubAuthority5,
                int nSubAuthority6,
                int nSubAuthority7,
                ref int lpPSid //out
            );

        [ DllImport( "advapi32.dll", EntryPoint="ConvertStringSidToSid",
            CharSet=CharSet.Auto, SetLastError=true)]
            internal static extern bool ConvertStringSidToSid
        (
          [In, MarshalAs(UnmanagedType.LPTStr)] string pStringSid,
          ref IntPtr sid
        );

        /// <summary>
        /// Error LookupAccountSid reports when no account is mapped to the SID; GetName treats it
        /// as non-fatal.
        /// </summary>
        private const int ERROR_NONE_MAPPED = 1332;
  
        /// <summary>
        /// Parses "S-1-authority-sub..." by hand into a new SID and returns its pointer, or a zero
        /// pointer when the authority is 5. Malformed text throws: a wrong part count, a header
        /// other than "S", a revision other than "1", or a number that fails to parse.
        /// </summary>
        private static IntPtr ConvertSid (string str)
        {
            string[] tokens;
            int[] subAuths = new int[8];
            Int64 identifierAuthorityValue;
            byte subAuthCount;
            int retValue;
            int sidPtr;
            SID_IDENTIFIER_AUTHORITY sia;
            sia.Value = new byte[6];

            // Split Based On -
          
            tokens = str.Split( new Char [] {'-'} );

            // 4 to 11 parts means 1 to 8 sub-authorities, the most AllocateAndInitializeSid takes;
            // "S-1-5-18" has 4 parts and one sub-authority.
            if ( tokens.Length < 4 || tokens.Length > 11 ) 
            {
                throw new Exception( "SID Length Out Of Range When Split" );
            }

            // Check Header ( Should Be 'S' )
          
            if ( tokens [0] != "S" )
           {
                throw new Exception( "Invalid SID Header" );
            }

            // Check Revision ( Should Be 1 )

            if ( tokens[1] != "1" )
            {
                throw new Exception( "Unsupported SID Revision (" + tokens[1] + ")" );
            }

            // Handle 48bit Authority Value ( Hex Only )

            if ( tokens[2].StartsWith( "0x" ) )
            {
                tokens[2].Remove( 0, 2 );
                identifierAuthorityValue = Convert.ToInt64( tokens[2], 16 );
            }
            else
            {
                identifierAuthorityValue = Convert.ToInt64( tokens[2], 10 );
            }
            
            // See Number of SubAuthorities

            subAuthCount = Convert.ToByte( tokens.Length-3 );

            // Special Case Workaround For Logon SIDS - S-1-5-5-X-X

            if ( identifierAuthorityValue == 5 )
            {
                // Every SID with authority 5 that reaches this parser is reported as a logon SID,
                // through the zero pointer GetName checks.
                return new IntPtr(0);
            }


            // Set Authority Bytes

            sia.Value[5] = (byte)( identifierAuthorityValue & 0x000000FF );
            // Authority bytes go in big-endian order with the lowest byte in Value[5]: authority
            // 16 gives {0,0,0,0,0,16}, and 0x010203040506 gives {1,2,3,4,5,6}.
            sia.Value[4] = (byte)(( identifierAuthorityValue & 0x0000FF00 ) >> 08);
            sia.Value[3] = (byte)(( identifierAuthorityValue & 0x00FF0000 ) >> 16);
            sia.Value[2] = (byte)(( identifierAuthorityValue & 0xFF000000 ) >> 24);
            sia.Value[1] = (byte)(( identifierAuthorityValue & 0x000000FF00000000 ) >> 32);
            sia.Value[0] = (byte)(( identifierAuthorityValue & 0x0000FF0000000000 ) >> 40);
            
            for ( int i=0 ; i < subAuthCount; i++ )
            {
                // Each sub-authority is read as a signed decimal Int32, so a value above
                // Int32.MaxValue throws OverflowException; unused slots stay 0.
                subAuths [ i ] = Convert.ToInt32( tokens [ i + 3 ], 10 );
            }

            sidPtr = 0;
            // A nonzero return is success, and sidPtr then holds the new SID.
            retValue = AllocateAndInitializeSid( ref sia, subAuthCount,
                subAuths[0],subAuths[1],subAuths[2],subAuths[3],subAuths[4],
                subAuths[5],subAuths[6],subAuths[7], ref sidPtr );
            if (retValue!=0)
            {
                string res = "                                 ";

                ConvertSidToStringSid(new IntPtr(sidPtr),ref res );

                return new IntPtr(sidPtr);
            }
            else
            {
                throw new Exception( "AllocateAndInitializeSid() Failed" ); 
            }
        }

        /// <summary>
        /// Returns the account as "domain\name", or "Logon SID" when no SID
        /// pointer is obtained. Any lookup error other than ERROR_NONE_MAPPED is thrown.
        /// </summary>
        public static string GetName(string sidString)
        {
            IntPtr pSid = IntPtr.Zero;
            int cchName = 0, cchReferencedDomainName = 0, peUse;
            StringBuilder name = new StringBuilder();
            StringBuilder referencedDomainName = new StringBuilder();

            // The fallback parser runs if this call throws or returns false.
            try
            { 
                // Convert The SID String To A 'SID' Value
                if ( !ConvertStringSidToSid( sidString, ref pSid ) )
                {
                    throw new Exception( "ConvertStringSidToSid() Failed" );
                }
            }
            catch( Exception )
            {
                // Workaround For Logon SID 'S-1-5-5-X-X'
                pSid = ConvertSid( sidString );
            }

            // Specialcase Workaround For Logon SID 'S-1-5-5-X-X'
            if ( pSid.ToInt32() == 0  )
            {
                return "Logon SID";
            }

            // First call passes zero sizes. Its result is ignored; it serves only to set cchName
            // and cchReferencedDomainName to the lengths the second call needs.
            bool success = LookupAccountSid( null, pSid, name, 
                ref cchName, referencedDomainName, ref cchReferencedDomainName, out peUse );  
      
            // Buffers sized from the first call so that the second call can fill them.
            name = new StringBuilder( cchName );
            referencedDomainName = new StringBuilder( cchReferencedDomainName );
            success = LookupAccountSid( null, pSid, name, 
                ref cchName, referencedDomainName, ref cchReferencedDomainName, out peUse );  
            // ERROR_NONE_MAPPED is tolerated, and the result is built from whatever the buffers
            // hold, possibly just "\". Any other error frees the SID and throws the system
            // message.
            if (success == false)
            {
                int lastError = Marshal.GetLastWin32Error();
                if ( lastError != ERROR_NONE_MAPPED )
                {
                    Marshal.FreeHGlobal(pSid);
                    throw new Exception( new System.ComponentModel.Win32Exception(lastError).Message ); 
                }
            }

            Marshal.FreeHGlobal( pSid );

            return referencedDomainName + "\\" + name;
        }
    }
}
