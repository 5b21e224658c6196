// Stands in for the .NET Framework's System.EnterpriseServices.Internal.Publish, which Mono doesn't implement.
// The GAC methods hand on to Mono's gacutil; the COM methods write Mono's registry as registering for COM does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace System.EnterpriseServices.Internal
{
	public class Publish
	{
		public void GacInstall(string AssemblyPath)
		{
			Gacutil("-i", AssemblyPath);
		}

		public void GacRemove(string AssemblyPath)
		{
			Gacutil("-u", AssemblyName.GetAssemblyName(AssemblyPath).FullName);
		}

		public void RegisterAssembly(string AssemblyPath)
		{
			Assembly assembly = Assembly.LoadFrom(AssemblyPath);
			foreach (Type type in ComClasses(assembly))
			{
				string clsid = Clsid(type);
				using (RegistryKey key = Registry.ClassesRoot.CreateSubKey("CLSID\\" + clsid + "\\InprocServer32"))
				{
					key.SetValue("", "mscoree.dll");
					key.SetValue("Class", type.FullName);
					key.SetValue("Assembly", assembly.FullName);
					key.SetValue("CodeBase", new Uri(Path.GetFullPath(AssemblyPath)).AbsoluteUri);
				}
				using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(Marshal.GenerateProgIdForType(type) + "\\CLSID"))
				{
					key.SetValue("", clsid);
				}
			}
		}

		public void UnRegisterAssembly(string AssemblyPath)
		{
			foreach (Type type in ComClasses(Assembly.LoadFrom(AssemblyPath)))
			{
				Registry.ClassesRoot.DeleteSubKeyTree("CLSID\\" + Clsid(type), false);
				Registry.ClassesRoot.DeleteSubKeyTree(Marshal.GenerateProgIdForType(type), false);
			}
		}

		private static void Gacutil(string option, string assembly)
		{
			ProcessStartInfo info = new ProcessStartInfo("gacutil", option + " \"" + assembly + "\"");
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			using (Process process = Process.Start(info))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0)
				{
					throw new InvalidOperationException("gacutil " + option + " " + assembly + " failed: " + output.Trim());
				}
			}
		}

		/// <summary>
		/// Public, concrete classes with a public parameterless constructor, unless ComVisible(false)
		/// stands on the class or, where the class has none, on the assembly.
		/// </summary>
		private static IEnumerable<Type> ComClasses(Assembly assembly)
		{
			ComVisibleAttribute all = (ComVisibleAttribute) Attribute.GetCustomAttribute(assembly, typeof(ComVisibleAttribute));
			foreach (Type type in assembly.GetExportedTypes())
			{
				ComVisibleAttribute own = (ComVisibleAttribute) Attribute.GetCustomAttribute(type, typeof(ComVisibleAttribute), false);
				if (type.IsClass && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null && (own ?? all ?? new ComVisibleAttribute(true)).Value)
				{
					yield return type;
				}
			}
		}

		/// <summary>
		/// The class's Guid attribute, else a GUID made from its full name, as Mono's Type.GUID is empty without one.
		/// </summary>
		private static string Clsid(Type type)
		{
			GuidAttribute guid = (GuidAttribute) Attribute.GetCustomAttribute(type, typeof(GuidAttribute));
			Guid id = guid != null ? new Guid(guid.Value) : new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(type.FullName)));
			return id.ToString("B").ToUpper();
		}
	}
}
