/*
 * Lists every loaded hive, then on Analyze has a RewriteTask call back into the form once per
 * hive, so each hive is rewritten to a side copy and its new size fills its row, ending with the
 * totals. Rows of HiveList and Manager.Hives share one index, both filled in OnLoad, and Current
 * carries the position from one callback to the next. Compact is only enabled once an analysis has
 * finished, and closing the form has each hive delete its copy.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RegCompact
{
	/// <summary>
	/// The main window. Lists the loaded hives, rewrites them one by one on a RewriteTask to show
	/// the size each would have, and on request compacts them. Unused copies go when it closes.
	/// </summary>
	public class MainForm : Form, RewriteCallback
	{
		public ListView HiveList;
		public Button AnalyzeButton;
		public Button CompactButton;
		public Label TotalLabel;
		public HiveManager Manager;
		/// <summary>
		/// Index of the hive the next Callback() rewrites.
		/// </summary>
		private int Current = 0;

		public MainForm()
		{
			Text = "Registry Compacter";
			ClientSize = new Size(800, 400);

			HiveList = new ListView();
			HiveList.View = View.Details;
			HiveList.FullRowSelect = true;
			HiveList.Dock = DockStyle.Fill;
			HiveList.Columns.Add("Hive", 250, HorizontalAlignment.Left);
			HiveList.Columns.Add("User", 150, HorizontalAlignment.Left);
			HiveList.Columns.Add("File", 220, HorizontalAlignment.Left);
			HiveList.Columns.Add("Size", 80, HorizontalAlignment.Right);
			HiveList.Columns.Add("New Size", 80, HorizontalAlignment.Right);

			AnalyzeButton = new Button();
			AnalyzeButton.Text = "Analyze";
			AnalyzeButton.Click += new EventHandler(AnalyzeButton_Click);

			CompactButton = new Button();
			CompactButton.Text = "Compact";
			CompactButton.Enabled = false;
			CompactButton.Click += new EventHandler(CompactButton_Click);

			TotalLabel = new Label();
			TotalLabel.AutoSize = true;

			FlowLayoutPanel Buttons = new FlowLayoutPanel();
			Buttons.Dock = DockStyle.Bottom;
			Buttons.AutoSize = true;
			Buttons.Controls.Add(AnalyzeButton);
			Buttons.Controls.Add(CompactButton);
			Buttons.Controls.Add(TotalLabel);

			// The Fill list is added before the bottom-docked panel because docking lays out the
			// last-added control first, so the panel takes its strip and the list fills what
			// remains.
			Controls.Add(HiveList);
			Controls.Add(Buttons);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			Manager = new HiveManager();
			Manager.ScanHives(this);

			for (int i = 0; i < Manager.Hives.Count; i++)
			{
				Hive LoadedHive = Manager.Hives[i];
				// The empty fifth cell makes SubItems[4] exist for ShowNewSize, and rows are added
				// in Hives order, so row i always belongs to hive i.
				HiveList.Items.Add(new ListViewItem(new string[] { LoadedHive.Name, LoadedHive.UserName, LoadedHive.Path, LoadedHive.OriginalLength.ToString(), "" }));
			}
		}

		private void AnalyzeButton_Click(object sender, EventArgs e)
		{
			AnalyzeButton.Enabled = false;
			CompactButton.Enabled = false;
			// Starting again from zero lets a second Analyze redo every hive.
			Current = 0;
			new RewriteTask(this).Start();
		}

		/// <summary>
		/// Runs on the RewriteTask's thread: rewrites the next hive, and after the last one shows
		/// the totals and returns false.
		/// </summary>
		public bool Callback()
		{
			if (Current < Manager.Hives.Count)
			{
				try
				{
					Manager.Hives[Current].Rewrite();
					// Invoke waits until ShowNewSize has run on the UI thread, and ShowNewSize
					// reads Current, so Current is only advanced after this call returns.
					Invoke(new MethodInvoker(ShowNewSize));
				}
				catch (Exception err)
				{
					// A failed rewrite leaves its row blank, and Current still advances so the
					// next hive is tried.
					MessageBox.Show(err.Message, "Registry Compacter");
				}
				Current++;
				return true;
			}

			Invoke(new MethodInvoker(ShowTotals));
			return false;
		}

		private void ShowNewSize()
		{
			HiveList.Items[Current].SubItems[4].Text = Manager.Hives[Current].NewLength.ToString();
		}

		private void ShowTotals()
		{
			// Example: hives of 16000 and 8000 bytes rewritten to 12000 and 6000 show 24000 before
			// and 18000 after.
			long Before = 0;
			long After = 0;

			for (int i = 0; i < Manager.Hives.Count; i++)
			{
				Before += Manager.Hives[i].OriginalLength;
				After += Manager.Hives[i].NewLength;
			}

			TotalLabel.Text = "Total Size: " + Before + " Bytes, After Compacting: " + After + " Bytes";
			AnalyzeButton.Enabled = true;
			CompactButton.Enabled = true;
		}

		private void CompactButton_Click(object sender, EventArgs e)
		{
			// Each hive is compacted on its own, so one error is shown and the rest still go
			// ahead; the closing note appears either way.
			for (int i = 0; i < Manager.Hives.Count; i++)
			{
				try
				{
					Manager.Hives[i].Compact();
				}
				catch (Exception err)
				{
					MessageBox.Show(this, err.Message, "Registry Compacter");
				}
			}

			MessageBox.Show(this, "The compacted hives take the place of the old ones when Windows restarts.", "Registry Compacter");
		}

		protected override void OnClosed(EventArgs e)
		{
			for (int i = 0; i < Manager.Hives.Count; i++)
			{
				// Runs before base.OnClosed while Manager is still set.
				Manager.Hives[i].Delete();
			}

			base.OnClosed(e);
		}

		[STAThread]
		static void Main()
		{
			try
			{
				// If the privileges cannot be set, the error is shown and the window never opens.
				Permissions.SetPrivileges();
			}
			catch (Exception err)
			{
				MessageBox.Show(err.Message, "Registry Compacter");
				return;
			}

			Application.Run(new MainForm());
		}
	}
}
