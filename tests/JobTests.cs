using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using InstallHelper;
using Xunit;

public class JobTests
{
	// Runs the program's entry point, answers each dialog it shows and returns "title|text" for each, then the exit code.
	static List<string> Run(DialogResult answer, params string[] args)
	{
		List<string> seen = new List<string>();
		HashSet<Form> answered = new HashSet<Form>();
		bool done = false;
		Thread answerer = new Thread(() =>
		{
			while (!done)
			{
				try
				{
					foreach (Form form in Application.OpenForms)
					{
						if (form.Visible && answered.Add(form))
						{
							FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
							lock (seen) seen.Add(form.Text + "|" + (text == null ? "" : text.GetValue(form)));
							form.Invoke((Action) (() => form.DialogResult = answer));
						}
					}
				}
				catch (InvalidOperationException)
				{
				}
				Thread.Sleep(50);
			}
		});
		answerer.Start();
		try
		{
			typeof(HelpDialog).Assembly.EntryPoint.Invoke(null, new object[] { args });
		}
		finally
		{
			done = true;
		}
		answerer.Join();
		seen.Add(Environment.ExitCode.ToString());
		Environment.ExitCode = 0;
		return seen;
	}

	[Fact]
	public void UsageDialogExitsWithOne()
	{
		Assert.Equal(new[] { "Install Helper Usage|", "1" }, Run(DialogResult.OK));
	}

	[Fact]
	public void UninstallAsksForFeedbackAndNoEndsIt()
	{
		List<string> seen = Run(DialogResult.No, "uninstall", "Widget");
		Assert.Equal(2, seen.Count);
		Assert.Contains("Thank you for using Widget.", seen[0]);
	}

	[Theory]
	[InlineData("gacutil", "install", "missing.dll", "Can't find the file 'missing.dll'")]
	public void ArgumentChecksWarn(string tool, string action, string file, string warning)
	{
		List<string> seen = Run(DialogResult.OK, tool, action, file);
		Assert.Equal(2, seen.Count);
		Assert.StartsWith("Install Helper|" + warning, seen[0]);
	}
}
