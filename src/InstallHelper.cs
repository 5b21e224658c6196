/*
 * Installs or removes an assembly in the Global Assembly Cache, or registers or unregisters it,
 * through System.EnterpriseServices.Internal.Publish, as chosen by three command-line arguments. A
 * two-argument "uninstall" call instead asks whether to open a feedback web page. Any other
 * argument count shows a usage dialog. Failures are reported in message boxes and leave exit code
 * 1, while only a completed operation sets 0.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;
using System.EnterpriseServices.Internal;

namespace InstallHelper
{
	class Helper
	{
		[STAThread]
		static void Main(string[] args)
		{
			// Every keyword comparison here and below ignores case. This path never sets the exit
			// code, so it stays at its default of 0 whatever the user answers.
			if (args.Length == 2 && String.Compare(args[0], "uninstall", true) == 0)
			{
				if (System.Windows.Forms.MessageBox.Show(
					"Thank you for using " + args[1] + ". Would you like to take this opportunity to tell us what you think of it (good or bad)?", 
					"Example Software Ltd", 
					MessageBoxButtons.YesNo, 
					MessageBoxIcon.Question) == DialogResult.Yes)
				{
					try
					{
						// If the page cannot be opened, the exception is only shown to the user
						// and the program still returns normally.
						Process.Start("http://www.vendor.example/form_vs_law_feedback.htm");
					}
					catch (Exception ex)
					{
						System.Windows.Forms.MessageBox.Show("Unexpected exception: " + ex.Message, "Install Helper", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					}
				}
				return;
			}
			// For example, two arguments whose first is not "uninstall" end up here, as do one or
			// four arguments.
			if (args.Length != 3)
			{
				HelpDialog dialog = new HelpDialog();
				dialog.ShowDialog();
				System.Environment.ExitCode = 1;
				return;
			}
			// Each warning below returns with this failure code; only success sets 0 at the end.
			System.Environment.ExitCode = 1;
			// The file is checked before any Publish call, so a missing path fails early with a
			// readable message.
			if (!File.Exists(args[2]))
			{
				System.Windows.Forms.MessageBox.Show(String.Format("Can't find the file '{0}'", args[2]), "Install Helper", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			Publish helper = new Publish();
			try
			{
				if (String.Compare(args[0], "gacutil", true) == 0)
				{
					if (String.Compare(args[1], "install", true) == 0)
					{
						helper.GacInstall(args[2]);
					}
					else if (String.Compare(args[1], "remove", true) == 0)
					{
						// When the shared reference count is above 1, nothing is removed but the
						// exit code still ends as 0.
						if (ReferenceCountZero(args[2]))
						{
							helper.GacRemove(args[2]);
						}
					}
					else
					{
						System.Windows.Forms.MessageBox.Show("Argument 2 is invalid, it must be \"install\" or \"remove\".", "Install Helper", MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return;
					}
				}
				else if (String.Compare(args[0], "regasm", true) == 0)
				{
					if (String.Compare(args[1], "register", true) == 0)
					{
						helper.RegisterAssembly(args[2]);
					}
					else if (String.Compare(args[1], "unregister", true) == 0)
					{
						helper.UnRegisterAssembly(args[2]);
					}
					else
					{
						System.Windows.Forms.MessageBox.Show("Argument 2 is invalid, it must be \"register\" or \"unregister\".", "Install Helper", MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return;
					}
				}
				else
				{
					System.Windows.Forms.MessageBox.Show("Argument 1 is invalid, it must be \"gacutil\" or \"regasm\" without quotes.", "Install Helper", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
			}
			catch (Exception ex)
			{
				System.Windows.Forms.MessageBox.Show("Unexpected exception: " + ex.Message, "Install Helper", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			System.Environment.ExitCode = 0;
		}

		/// <summary>
		/// Reads the SharedDLLs registry value named by the file path. Count starts at 1 and any
		/// failure is swallowed, so a missing key or value, or a non-integer value, yields true. A
		/// stored count of 3 yields false.
		/// </summary>
		private static bool ReferenceCountZero(string fileName)
		{
			string path = "Software\\Microsoft\\Windows\\CurrentVersion\\SharedDLLs";
			int count = 1;
			try
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
				{
					if (key != null)
					{
						count = (int) key.GetValue(fileName);
					}
				}
			}
			catch 
			{
			}
			return (count == 1);
		}
	}

	/// <summary>
	/// Fixed-size dialog whose only content is a read-only, borderless, multiline text box holding
	/// the usage text.
	/// </summary>
	public class HelpDialog : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox txtUsage;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public HelpDialog()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.txtUsage = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// txtUsage
			// 
			this.txtUsage.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.txtUsage.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.txtUsage.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.txtUsage.Location = new System.Drawing.Point(8, 8);
			this.txtUsage.Multiline = true;
			this.txtUsage.Name = "txtUsage";
			this.txtUsage.ReadOnly = true;
			this.txtUsage.Size = new System.Drawing.Size(460, 174);
			this.txtUsage.TabIndex = 0;
			this.txtUsage.TabStop = false;
			this.txtUsage.Text = "InstallHelper 1.0\r\nCopyright © Example Software Ltd, 2005\r\n\r\nThis tool enables you to install an assembly to the Global Assembly Cache (GAC) or Register it.\r\nTo install the assembly xyz.dll into the GAC use:\r\n    InstallHelper \"gacutil\" \"install\" \"xyz.dll\"\r\nTo remove the assembly xyz.dll from the GAC use:\r\n    InstallHelper \"gacutil\" \"remove\" \"xyz.dll\"\r\nTo register the assembly xyz.dll use:\r\n    InstallHelper \"regasm\" \"register\" \"xyz.dll\"\r\nTo unregister the assembly xyz.dll use:\r\n    InstallHelper \"regasm\" \"unregister\" \"xyz.dll\"";
			// 
			// HelpDialog
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.ClientSize = new System.Drawing.Size(474, 189);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.txtUsage});
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "HelpDialog";
			this.Text = "Install Helper Usage";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
