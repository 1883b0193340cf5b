/*
 * Builds the list of loaded hives from the hivelist key, creating one Hive per value with
 * non-empty data and sharing one DeviceFileMapper among them.
 */
using System;
using Microsoft.Win32;
using System.Security.Principal;
using System.Windows.Forms;

namespace RegCompact
{
	public class HiveManager
	{
        public HiveCollection Hives;
		private DeviceFileMapper Mapper;
		
		public HiveManager()
		{
            Mapper = new DeviceFileMapper();
            Hives = new HiveCollection();
        }

        public void ScanHives( Form parentForm )
        {
			RegistryKey HiveKey;

			try
			{
				HiveKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\hivelist");

				string[] ValueNames = HiveKey.GetValueNames();

                // Hives are appended and never cleared, so a second scan adds them again.
                for( int i = 0 ;i < ValueNames.Length ; i++)
				{
					string Value = HiveKey.GetValue(ValueNames[i]).ToString();

                    if ( Value.Length > 0 )
                    {
                        try
                        {
                            // A hive that fails to load has already reported its error and is left
                            // out.
                            Hives.Add(new Hive(ValueNames[i],Value,Mapper));
                        }
                        catch (Exception)
                        {

                        }
                    }		
					// else Skip			
				}
				HiveKey.Close();
			}
			catch( Exception err )
			{
				MessageBox.Show( parentForm, "Error Scanning For Registry Hives: " +  err.Message, "Registry Compacter" );
			}
        }
    }
}
