/*
 * Each test runs the program's entry point through Run, whose background thread answers every
 * dialog the program shows and records its title and text, and then the exit code. The static
 * constructor compiles the signed sample assembly that the install and register tests hand to the
 * program. The tests share that file, the Mono GAC directory and the registry, so each test
 * removes what it adds.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using InstallHelper;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;

public class JobTests
{
	const string Gac = "/usr/lib/mono/gac/InstallHelperSample";
	/// <summary>
	/// Matches the Guid attribute compiled into Sample.Widget, so the test knows the registry paths
	/// in advance.
	/// </summary>
	const string Clsid = "{6F1E4A52-0C2B-4C57-9A1D-3B7E2C8D9F10}";
	static readonly string Sample = Path.Combine(Path.GetTempPath(), "InstallHelperSample.dll");

	// A small strong-named assembly with one COM-visible class and one hidden one.
	static JobTests()
	{
		string key = Path.ChangeExtension(Sample, "snk");
		// A new key pair on each run, saved as an snk file for /keyfile, because gacutil installs
		// only strong-named assemblies.
		File.WriteAllBytes(key, new RSACryptoServiceProvider(1024).ExportCspBlob(true));
		CompilerParameters options = new CompilerParameters(new string[0], Sample);
		options.CompilerOptions = "/keyfile:" + key;
		// Asserting on Errors makes the type initializer throw, so every test fails, if the sample
		// doesn't compile.
		Assert.Empty(new CSharpCodeProvider().CompileAssemblyFromSource(options, "namespace Sample { [System.Runtime.InteropServices.Guid(\"" + Clsid + "\")] public class Widget { } [System.Runtime.InteropServices.ComVisible(false)] public class Hidden { } }").Errors);
	}

	// Runs the program's entry point, answers each dialog it shows and returns "title|text" for each, then the exit code.
	static List<string> Run(DialogResult answer, params string[] args)
	{
		List<string> seen = new List<string>();
		// The loop polls every 50 ms, so this set makes sure each form is recorded and answered
		// only once.
		HashSet<Form> answered = new HashSet<Form>();
		bool done = false;
		Thread answerer = new Thread(() =>
		{
			while (!done)
			{
				try
				{
					// Going through OpenForms while the UI thread opens or closes a form can throw
					// InvalidOperationException, which is caught below and retried on the next
					// poll.
					foreach (Form form in Application.OpenForms)
					{
						if (form.Visible && answered.Add(form))
						{
							FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
							seen.Add(form.Text + "|" + (text == null ? "" : text.GetValue(form)));
							// Invoke sets DialogResult on the form's own thread, which closes the
							// modal dialog.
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
			// The entry point is static, so the target is null, and args is wrapped as its one
			// string-array parameter.
			typeof(HelpDialog).Assembly.EntryPoint.Invoke(null, new object[] { args });
		}
		finally
		{
			// This is set in finally so the answerer thread ends even when the entry point throws.
			done = true;
		}
		answerer.Join();
		seen.Add(Environment.ExitCode.ToString());
		// This resets the exit code so the next Run, and the test host itself, don't see a stale
		// value.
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
	[InlineData("copy", "install", "Tests.dll", "Argument 1 is invalid")]
	[InlineData("gacutil", "register", "Tests.dll", "Argument 2 is invalid, it must be \"install\" or \"remove\"")]
	[InlineData("regasm", "install", "Tests.dll", "Argument 2 is invalid, it must be \"register\" or \"unregister\"")]
	[InlineData("gacutil", "install", "Tests.dll", "Unexpected exception: gacutil -i Tests.dll failed")]
	public void ArgumentChecksAndFailuresWarn(string tool, string action, string file, string warning)
	{
		List<string> seen = Run(DialogResult.OK, tool, action, file);
		Assert.Equal(2, seen.Count);
		// StartsWith because the gacutil failure warning has gacutil's output after it.
		Assert.StartsWith("Install Helper|" + warning, seen[0]);
		Assert.Equal("1", seen[1]);
		Assert.False(Directory.Exists("/usr/lib/mono/gac/Tests"));
	}

	[Fact]
	public void GacInstallThenRemoveUnlessShared()
	{
		Assert.Equal(new[] { "0" }, Run(DialogResult.OK, "gacutil", "install", Sample));
		Assert.True(Directory.Exists(Gac));
		RegistryKey shared = Registry.LocalMachine.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\SharedDLLs");
		// A SharedDLLs count of 2 for the sample's path should make the next remove keep the GAC
		// entry, as checked below.
		shared.SetValue(Sample, 2);
		Run(DialogResult.OK, "gacutil", "remove", Sample);
		shared.DeleteValue(Sample);
		Assert.True(Directory.Exists(Gac));
		Assert.Equal(new[] { "0" }, Run(DialogResult.OK, "gacutil", "remove", Sample));
		Assert.False(Directory.Exists(Gac));
	}

	[Fact]
	public void RegasmRegistersComVisibleClassesThenUnregisters()
	{
		Assert.Equal(new[] { "0" }, Run(DialogResult.OK, "regasm", "register", Sample));
		RegistryKey server = Registry.ClassesRoot.OpenSubKey("CLSID\\" + Clsid + "\\InprocServer32");
		Assert.Equal(new object[] { "mscoree.dll", "Sample.Widget", AssemblyName.GetAssemblyName(Sample).FullName, new Uri(Sample).AbsoluteUri }, new[] { "", "Class", "Assembly", "CodeBase" }.Select(name => server.GetValue(name)));
		Assert.Equal(Clsid, Registry.ClassesRoot.OpenSubKey("Sample.Widget\\CLSID").GetValue(""));
		// Hidden has ComVisible(false), so it gets no ProgID key.
		Assert.Null(Registry.ClassesRoot.OpenSubKey("Sample.Hidden"));
		Assert.Equal(new[] { "0" }, Run(DialogResult.OK, "regasm", "unregister", Sample));
		Assert.Null(Registry.ClassesRoot.OpenSubKey("CLSID\\" + Clsid));
		Assert.Null(Registry.ClassesRoot.OpenSubKey("Sample.Widget"));
	}
}
