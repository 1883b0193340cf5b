/*
 * Translates NT device paths such as "\Device\HarddiskVolume1\Windows" into drive-letter paths.
 * DeviceFileMapper's constructor walks the GetLogicalDrives bitmask and asks QueryDosDevice for
 * each letter's device target. It keeps one DeviceFileMapperDevice per letter. Its MapPath asks
 * each device in drive-letter order and returns the first non-empty answer, throwing if none
 * matches. Matching ignores case because device paths are lowercased on both sides, while the
 * returned remainder keeps the caller's case.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;
using System.Collections;

namespace RegCompact
{
	public class DeviceFileMapperDevice
	{
		/// <summary>
		/// Drive name as passed in, e.g. "C:", used as the prefix of every mapped path.
		/// </summary>
		public readonly string Name;
		/// <summary>
		/// Lowercased device target cut at the first NUL. An empty value makes the prefix test in
		/// MapPath accept any path whose first character is a backslash.
		/// </summary>
		public readonly string Path;

		public DeviceFileMapperDevice(string name, string path )
		{
			Name = name;
            Path = path.ToLower();

            // Remove Additional \0's

            for( int i = 0 ; i < Path.Length ; i++ )
            {
                // The QueryDosDevice buffer can hold several NUL-terminated strings plus padding,
                // so "\device\harddiskvolume1\0\0  " is cut to "\device\harddiskvolume1"; a NUL in
                // the first position leaves an empty Path.
                if ( Path[i] == '\0' )
                {
                    if ( i > 0 )
                    {
                        Path = Path.Substring(0, i );
                    }
                    else
                    {
                        Path = "";
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the drive-letter form of path, or "" when this device does not own it; the empty
        /// string is the no-match signal that DeviceFileMapper.MapPath checks.
        /// </summary>
        public string MapPath( string path )
        {
            string lcPath = path.ToLower();
            
            if (lcPath.Length >= Path.Length)
            {
                // The backslash check stops "\device\harddiskvolume1" from matching
                // "\device\harddiskvolume10\x", and a path equal to the device itself falls
                // through unmapped. With this Path and input "\Device\HarddiskVolume1\Windows",
                // the next line yields "C:\Windows".
                if ( Path == lcPath.Substring(0,Path.Length) && lcPath.Length > Path.Length && lcPath[Path.Length] == '\\' )
                {
                    return Name + "\\" + path.Substring(Path.Length + 1,path.Length - (Path.Length + 1));
                }
            }

			//special case workaround for dynamic volumes. take "\device\harddiskdmvolumes\dyndisk0\blockvolume1\users\joebloggs"
			// and map it to "\device\harddiskvolume1\users\joebloggs"
			if( lcPath.Length >= "\\device\\harddiskdmvolumes\\".Length)
			{
				if(lcPath.Substring(0,"\\device\\harddiskdmvolumes\\".Length) == "\\device\\harddiskdmvolumes\\")
				{
					
					// Any failure below is swallowed and ends in the "" result: fewer than five
					// components, a volume name shorter than "blockvolume", or a non-numeric
					// suffix.
					try
					{
						char[] Tokens = {'\\','/'};
						// Splitting on the leading backslash gives an empty component 0, so index
						// 3 is the disk-group folder and index 4 is the volume, e.g.
						// "blockvolume1".
						string InputVolume = lcPath.Split(Tokens)[4];  //making an assumption about the path structure here
						if(InputVolume.Substring(0, 11) == "blockvolume")
						{
							// Number after the 11-character "blockvolume" prefix: "blockvolume1"
							// gives 1.
							int InputDiskBlock = Int32.Parse(InputVolume.Substring(11, InputVolume.Length - 11));
				
							// The drive's device is "\device\harddiskvolume1", or on a dynamic disk ends in "\volume1".
							string MappedVolume = Path.Substring(Path.LastIndexOfAny(Tokens) + 1).Replace("harddiskvolume", "volume");
							// Only drives whose last device component becomes "volume" plus a
							// number take part; "harddiskvolume1" becomes "volume1", which the
							// next line parses to 1.
							if(MappedVolume.Substring(0, 6) == "volume")
							{
								int MappedDiskBlock= Int32.Parse(MappedVolume.Substring(6, MappedVolume.Length - 6));

								
								// The volume numbers are the only link between the dynamic-disk
								// path and this drive; disk-group names are not compared.
								if(InputDiskBlock == MappedDiskBlock)
								{
									// Splits the original path so that components below the volume
									// keep their case; index 5 onward is the part under the volume
									// root.
									string[] Components = path.Split(Tokens);
									string MappedPath = Name;  //returns the drive letter
									for(int i=5; i < Components.Length; i++)  //making an assumption about the path structure here
										{
											MappedPath += "\\" + Components[i]; 
										}
									return MappedPath;
								}
							}
						}
					}
					catch(Exception)
					{
					}

				}

				
			}

            return "";
        }

    }

    public class DeviceFileMapper
    {
		[DllImport("KERNEL32.DLL",CharSet=CharSet.Unicode,SetLastError=true)]
		public static extern int QueryDosDevice(string theDevice, string thePath, int theLength);

        [DllImport("KERNEL32.DLL")]
        public static extern uint GetLogicalDrives();

		/// <summary>
		/// Looks up the device behind a drive name like "C:" and records it. A zero return is
		/// failure, and the exception carries the Win32 error code, which aborts the constructor.
		/// </summary>
		private void AddLogicalDrive(string deviceName)
		{
			string result = new String(' ',256);
			int ret = QueryDosDevice(deviceName,result,result.Length);

			if ( ret == 0 )
			{
                // Marshall Error
                throw new Exception( "QueryDosDevice Failed. Error Number: " + Marshal.GetLastWin32Error().ToString() );
			}
			
			Devices.Add(new DeviceFileMapperDevice(deviceName,result));
		}

        /// <summary>
        /// DeviceFileMapperDevice entries in ascending drive-letter order; that order decides which
        /// drive wins when several could map a path.
        /// </summary>
        private ArrayList Devices = new ArrayList();

        public DeviceFileMapper()
        {
            // Get Second Devide Mappings (Drive Letters)

            uint mask = GetLogicalDrives();
            // A zero mask reports no drives and is treated as failure.
            if ( mask == 0 )
            {
                // Handle Errors
                throw new Exception( "GetLogicalDrives() failed" );
            }

            for(int i = 0;i < 32; i++)
            {
                // Bit i stands for letter 'A'+i; mask 0xC sets bits 2 and 3, adding "C:" and "D:".
                uint x = 1u << i;

                if ((mask & x) != 0)
                {
                    // Found A Drive Letter
                    AddLogicalDrive( ((char)('A' + i)).ToString() + ":");
                }
            }

        }

        /// <summary>
        /// Returns the first non-empty mapping among the devices. If no device maps the path, the
        /// exception lists every device path that was tried.
        /// </summary>
        public string MapPath( string path )
        {
			string joinedPaths = "";

            for(int i = 0;i < Devices.Count ; i++)
            {
                DeviceFileMapperDevice d = (DeviceFileMapperDevice)(Devices[i]);

				joinedPaths += "\nDevices["+i+"].Path = "+ d.Path;

                string p = d.MapPath( path );
                if ( p != "")
                {
                    return p;
                }
            }

            // Handle Error In Full

            throw new Exception("Unable To Map Path: [" + path + "]\nDevices.Count = " + Devices.Count + joinedPaths );
        }
    }
}
