using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The working directory and MONO_REGISTRY_PATH belong to the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RegCompact.Tests
{
	/// <summary>
	/// One stand-in PC for the whole run, made by stubs/machine in a temporary folder that is the
	/// working directory and Mono's registry, with the privileges set as Main sets them.
	/// </summary>
	public static class StandInPC
	{
		public const string User = "S-1-5-21-1004336348-1177238915-682003330-1001";
		public static readonly string Folder = Make();

		private static string Make()
		{
			string folder = Path.Combine(Path.GetTempPath(), "RegCompact." + Guid.NewGuid());
			ProcessStartInfo machine = new ProcessStartInfo("bash", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "machine") + "\" \"" + folder + "\"");
			machine.UseShellExecute = false;
			Process.Start(machine).WaitForExit();
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", folder);
			Directory.SetCurrentDirectory(folder);
			Permissions.SetPrivileges();
			return folder;
		}

		public static HiveManager Scan()
		{
			Assert.True(Directory.Exists(Folder));
			HiveManager manager = new HiveManager();
			manager.ScanHives(null);
			return manager;
		}

		public static Hive Find(HiveManager manager, string name)
		{
			for (int i = 0; i < manager.Hives.Count; i++)
			{
				if (manager.Hives[i].Name == name)
				{
					return manager.Hives[i];
				}
			}
			throw new Exception("No hive " + name);
		}
	}
}
