/*
 * Checks hive scanning, device path mapping, rewriting, compacting, SID naming and the window's
 * analyze loop against the machine StandInPC builds once per run. Reading StandInPC.Folder first
 * forces that setup, which sets the working directory, the registry path and the privileges,
 * before any code under test runs.
 */
using System;
using System.ComponentModel;
using System.IO;
using Xunit;

namespace RegCompact.Tests
{
	public class HiveTests
	{
		[Fact]
		public void ScanHivesListsEveryLoadedHiveWithItsFileAndUser()
		{
			HiveManager manager = StandInPC.Scan();

			// Nine hivelist entries, of which \REGISTRY\MACHINE\HARDWARE has no file.
			Assert.Equal(8, manager.Hives.Count);
			Hive system = StandInPC.Find(manager, "\\REGISTRY\\MACHINE\\SYSTEM");
			Assert.Equal("C:\\Windows\\System32\\config\\SYSTEM", system.Path);
			Assert.Equal(16000, system.OriginalLength);
			// Machine hives get SYSTEM as their user, while user hives are named from their SID.
			Assert.Equal("SYSTEM", system.UserName);
			Assert.Equal("DEFAULT", StandInPC.Find(manager, "\\REGISTRY\\USER\\.DEFAULT").UserName);
			Assert.Equal("NT AUTHORITY\\LOCAL SERVICE", StandInPC.Find(manager, "\\REGISTRY\\USER\\S-1-5-19").UserName);
			Hive user = StandInPC.Find(manager, "\\REGISTRY\\USER\\" + StandInPC.User);
			Assert.Equal("D:\\Users\\alice\\NTUSER.DAT", user.Path);
			Assert.Equal("PC\\alice", user.UserName);
			// The _Classes hive takes the same user name as the profile hive it belongs to.
			Assert.Equal("PC\\alice", StandInPC.Find(manager, "\\REGISTRY\\USER\\" + StandInPC.User + "_Classes").UserName);
		}

		[Fact]
		public void MapPathTakesOnlyWholeDeviceNames()
		{
			// The trailing nulls and spaces of the device string do not stop the match, and the
			// prefix is compared without regard to case.
			DeviceFileMapperDevice volume1 = new DeviceFileMapperDevice("C:", "\\Device\\HarddiskVolume1\0\0  ");
			Assert.Equal("C:\\Windows\\System32\\config\\SAM", volume1.MapPath("\\DEVICE\\harddiskvolume1\\Windows\\System32\\config\\SAM"));
			// HarddiskVolume1 must end at a path separator, so HarddiskVolume10 gives an empty
			// result rather than a wrong drive.
			Assert.Equal("", volume1.MapPath("\\Device\\HarddiskVolume10\\x"));
			// A BlockVolume path is matched by its volume number, here 1, even against a plain
			// HarddiskVolume device.
			Assert.Equal("C:\\Users\\Joe\\NTUSER.DAT", volume1.MapPath("\\Device\\HarddiskDmVolumes\\DynDisk0\\BlockVolume1\\Users\\Joe\\NTUSER.DAT"));

			DeviceFileMapperDevice dynamic = new DeviceFileMapperDevice("E:", "\\Device\\HarddiskDmVolumes\\DynDisk0\\Volume1");
			Assert.Equal("E:\\Users\\Joe\\NTUSER.DAT", dynamic.MapPath("\\Device\\HarddiskDmVolumes\\DynDisk0\\BlockVolume1\\Users\\Joe\\NTUSER.DAT"));
			Assert.Equal("", dynamic.MapPath("\\Device\\HarddiskDmVolumes\\DynDisk0\\BlockVolume2\\x"));

			Assert.True(Directory.Exists(StandInPC.Folder));
			// When no drive maps the path, DeviceFileMapper throws instead of returning empty.
			Assert.Throws<Exception>(() => new DeviceFileMapper().MapPath("\\Device\\HarddiskVolume9\\x"));
		}

		[Fact]
		public void RewriteSavesACompactCopyBesideTheHive()
		{
			Hive system = StandInPC.Find(StandInPC.Scan(), "\\REGISTRY\\MACHINE\\SYSTEM");

			system.Rewrite();
			Assert.True(File.Exists(system.Path + ".rctemp"));
			// The copy must be nonempty and strictly smaller than the hive.
			Assert.InRange(system.NewLength, 1, system.OriginalLength - 1);

			// The copy left by the first Rewrite is replaced, not refused.
			system.Rewrite();
			Assert.Equal(system.NewLength, new FileInfo(system.Path + ".rctemp").Length);

			system.Delete();
			Assert.False(File.Exists(system.Path + ".rctemp"));

			// A save that fails shows its own error.
			File.Move(system.Path, system.Path + ".aside");
			Exception failed = Record.Exception(() => system.Rewrite());
			// The hive is moved back before asserting, so a failed assertion cannot leave it
			// missing for later tests.
			File.Move(system.Path + ".aside", system.Path);
			// The error text is the system message for the Win32 code, not a wrapped one.
			Assert.Equal(new Win32Exception(2).Message, failed.Message);
		}

		[Fact]
		public void CompactReplacesTheHiveOnlyAfterRewrite()
		{
			Hive sam = StandInPC.Find(StandInPC.Scan(), "\\REGISTRY\\MACHINE\\SAM");

			sam.Compact();
			// Without a prior Rewrite there is no copy, so Compact changes nothing and makes no
			// backup.
			Assert.False(File.Exists(sam.Path + ".rcbak"));

			sam.Rewrite();
			sam.Compact();
			Assert.Equal(sam.NewLength, new FileInfo(sam.Path).Length);
			// After Compact the copy has become the hive, the old file is kept as .rcbak, and
			// .rctemp is gone.
			Assert.Equal(sam.OriginalLength, new FileInfo(sam.Path + ".rcbak").Length);
			Assert.False(File.Exists(sam.Path + ".rctemp"));
		}

		[Fact]
		public void GetNameNamesKnownSidsAndPassesOverUnknownOnes()
		{
			Assert.True(Directory.Exists(StandInPC.Folder));
			Assert.Equal("NT AUTHORITY\\SYSTEM", SIDTranslator.GetName("S-1-5-18"));
			// An unknown domain SID only has to pass without throwing.
			SIDTranslator.GetName("S-1-5-21-1-2-3-500");
		}

		[Fact]
		public void WindowListsTheHivesAndShowsEachNewSizeInTurn()
		{
			Assert.True(Directory.Exists(StandInPC.Folder));
			MainForm form = new MainForm();
			// Show runs OnLoad, which scans the hives and fills the rows.
			form.Show();

			Assert.Equal(8, form.HiveList.Items.Count);
			for (int i = 0; i < 8; i++)
			{
				Assert.Equal(form.Manager.Hives[i].Path, form.HiveList.Items[i].SubItems[2].Text);
				Assert.Equal("", form.HiveList.Items[i].SubItems[4].Text);
				// Called here on the form's own thread, Invoke runs ShowNewSize at once, so the
				// row is filled before the next assertion.
				Assert.True(form.Callback());
				Assert.True(File.Exists(form.Manager.Hives[i].Path + ".rctemp"));
				Assert.Equal(form.Manager.Hives[i].NewLength.ToString(), form.HiveList.Items[i].SubItems[4].Text);
			}
			// The ninth call finds no hive left, shows the totals and re-enables Compact.
			Assert.False(form.Callback());
			Assert.True(form.CompactButton.Enabled);

			// Closing removes the copies that were not used.
			form.Close();
			Assert.False(File.Exists(form.Manager.Hives[0].Path + ".rctemp"));
		}
	}
}
