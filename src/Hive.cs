/*
 * Holds one loaded registry hive: its registry name, the drive-letter path of its file, the owning
 * account, and its size before and after rewriting. The constructor maps the device path through
 * the shared DeviceFileMapper and names the owner from the SID in the key name. Rewrite saves the
 * hive to a ".rctemp" file beside it. Delete then discards that file, or Compact registers it to
 * replace the hive file when the hive is next loaded, keeping the current file as ".rcbak". Delete
 * and Compact act only while Written is set by a successful Rewrite, and each clears it.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RegCompact
{
	public class Hive
	{
        /// <summary>
        /// Handle opened by Rewrite and reused by Compact; 0 means none, and the finalizer closes
        /// any other value.
        /// </summary>
        private int Key = 0;
		public string Name;
		/// <summary>
		/// Starts as the device path from the hive list and is replaced by the mapped drive-letter
		/// path in the constructor.
		/// </summary>
		public string Path;
		public string UserName;
		public string TempPath;
		public long OriginalLength;
		public long NewLength;
        public DeviceFileMapper Mapper;
        /// <summary>
        /// True from a successful RegSaveKey until Delete or Compact clears it.
        /// </summary>
        private bool Written = false;

        /// <summary>
        /// RegSaveKey and RegReplaceKey return the Win32 error code directly, 0 on success, which
        /// is why their results feed Win32Exception.
        /// </summary>
        [DllImport("advapi32.dll",EntryPoint="RegSaveKey")]
		public static extern int RegSaveKeyA(int hKey, string lpFile, int lpSecurityAttributes);

		[DllImport("advapi32.dll",EntryPoint="RegOpenKey")]
		public static extern int RegOpenKeyA(uint hKey, string lpSubKey, ref int phkResult);

		[DllImport("advapi32.dll",EntryPoint="RegReplaceKey")]
		public static extern int RegReplaceKeyA(int hKey, string lpSubKey,string lpNewFile,string lpOldFile);

		[DllImport("advapi32.dll",EntryPoint="RegCloseKey")]
		public static extern int RegCloseKey(int hKey);

		/// <summary>
		/// Strips a "\REGISTRY\MACHINE\" or "\REGISTRY\USER\" prefix and opens the rest under the
		/// matching root; "\REGISTRY\USER\S-1-5-18" opens "S-1-5-18" under HKEY_USERS. Any other
		/// name, or a bare prefix, returns 0, and Rewrite then does nothing.
		/// </summary>
		private int OpenRegistryKey()
		{
			string KeyPath;
			int NewKey = 0;

			if(Name.Length > "\\REGISTRY\\MACHINE\\".Length && Name.Substring(0,"\\REGISTRY\\MACHINE\\".Length) == "\\REGISTRY\\MACHINE\\")
			{
				KeyPath = Name.Substring("\\REGISTRY\\MACHINE\\".Length,Name.Length - "\\REGISTRY\\MACHINE\\".Length);

                RegOpenKeyA(0x80000002, KeyPath, ref NewKey); 
				return NewKey;
			}
            
			if(Name.Length > "\\REGISTRY\\USER\\".Length && Name.Substring(0,"\\REGISTRY\\USER\\".Length) == "\\REGISTRY\\USER\\")
			{
				KeyPath = Name.Substring("\\REGISTRY\\USER\\".Length,Name.Length - "\\REGISTRY\\USER\\".Length);

				RegOpenKeyA(Permissions.HKEY_USERS, KeyPath, ref NewKey); 
				return NewKey;
			}

			return 0;
		}

        public void Rewrite()
		{
			int Ret = 0;

            int NewKey = OpenRegistryKey();
            if ( NewKey != 0 )
            {
                Key = NewKey;

                TempPath = Path + ".rctemp";

                // RegSaveKey will not write over an existing file, so a leftover temp file is
                // removed first.
                File.Delete(TempPath);

                Ret = RegSaveKeyA(NewKey,TempPath,0);

                // On failure Written stays false, so Delete and Compact leave the hive alone.
                if (Ret != 0)
                {
                    throw new Exception( new System.ComponentModel.Win32Exception(Ret).Message );
                }
                Written = true;

                NewLength = new FileInfo(TempPath).Length;
            }
		}

		public void Delete()
		{
			if (Written == true)
			{
				File.Delete(TempPath);
				Written = false;
			}
		}

        public void Compact()
        {
            // Compacting Is The Final Step
            
            if ( Written == true )
            {
                try
                {
                    // Clears any earlier backup so the name is free for RegReplaceKey; a missing
                    // or locked file is ignored here.
                    File.Delete( Path + ".rcbak");
                }
                catch( Exception )
                {
                }
                int Ret = RegReplaceKeyA(Key,null,TempPath, Path + ".rcbak");
                if ( Ret != 0 )
                {
                    throw new Exception( new System.ComponentModel.Win32Exception(Ret).Message );
                }

                // Cleared so that a later Delete does not remove the temp file now registered as
                // the replacement.
                Written = false;
            }
        }

        /// <summary>
        /// Turns the part after "\REGISTRY\USER\" into a display name. ".DEFAULT" gives "DEFAULT",
        /// and a "_Classes" suffix is dropped before lookup, so the classes hive resolves like its
        /// SID. A failed lookup shows a message box and gives "UNKNOWN", an empty lookup result
        /// gives "SYSTEM", and an empty input gives "UNKNOWN".
        /// </summary>
        private string GetUserNameFromSIDString(string sidString)
        {
            if (sidString.Length > 0 )
            {
                if (sidString == ".DEFAULT")
                {
                    return "DEFAULT";
                }
                else
                { 
                    if ( sidString.Substring(sidString.Length - "_Classes".Length,"_Classes".Length) == "_Classes" )
                    {
                        sidString = sidString.Substring(0 ,sidString.Length - "_Classes".Length );
                    }
                    string username = null;

                    try 
                    {
                        username = SIDTranslator.GetName( sidString );
                    }
                    catch( Exception e )
                    {
                        MessageBox.Show( e.Message, "Registry Compacter" );
                        username = "UNKNOWN";
                    }
                    if (username.Length > 0 )
                    {
                        return username;
                    }
                    else
                    {
                        return "SYSTEM";
                    }
                }
            }
            else
            {
                return "UNKNOWN";
            }
        }
		
		public Hive(string valueName, string valueData, DeviceFileMapper mapper)
		{
			try
			{
                Mapper = mapper;

				Name = valueName;
				Path = valueData;
				// Default owner for machine hives; only user hives get a looked-up name.
				UserName = "SYSTEM";

				if(Name.Length > "\\REGISTRY\\USER\\".Length && Name.Substring(0,"\\REGISTRY\\USER\\".Length) == "\\REGISTRY\\USER\\")
				{
					string UserReg = Name.Substring("\\REGISTRY\\USER\\".Length,Name.Length - "\\REGISTRY\\USER\\".Length);

					UserName = GetUserNameFromSIDString(UserReg);
				}

                // A path that no drive maps throws here and lands in the catch below.
                Path = Mapper.MapPath(Path);

		        OriginalLength = new FileInfo(Path).Length;
			}
			catch(Exception err )
			{
				MessageBox.Show( "Error Loading Hive: " + err.Message + "\nPath = " + Path, "Registry Compacter", MessageBoxButtons.OK);
				// Rethrown after the message so that the caller can skip this hive.
				throw err;
			}
        }

        /// <summary>
        /// Runs on the finalizer thread and closes only a handle stored by Rewrite.
        /// </summary>
        ~Hive()
        {
            if ( Key != 0 )
            {
                RegCloseKey(Key);
            }
        }
	}
}
