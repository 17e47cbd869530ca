/*
 * Exercises MainForm's static install, process-check and attach methods against the installer,
 * service and server stubs, reading the registry keys and data folders they write. Run drives the
 * forms and message boxes those calls open and returns what appeared, so tests can assert on the
 * sequence of screens. Remove deletes an instance's service, data root and keys, and the MSDE
 * tests call it both before and after their work so that leftovers from an earlier run cannot
 * change results. Parallel runs are turned off because these tests share instance names, registry
 * keys and fixed file paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launch.Tests
{
	public class LaunchTests
	{
		/// <summary>
		/// The trailing backslash lets an instance name be appended directly to form the instance's
		/// key path.
		/// </summary>
		const string Instances = "SOFTWARE\\Microsoft\\Microsoft SQL Server\\";

		// Runs action while a timer records each message box's text and closes it, records each other
		// form the first time it is open and clicks Exit on MainForm.
		static List<string> Run(Action action)
		{
			List<string> seen = new List<string>();
			// This is the Windows Forms timer, so ticks arrive only while a message loop runs,
			// such as a modal message box or a form shown by the action.
			Timer timer = new Timer { Interval = 200 };
			timer.Tick += (sender, e) =>
			{
				// The open forms are copied first because closing a box changes
				// Application.OpenForms during the loop.
				foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
					if (form.GetType().Name == "MessageBoxForm")
					{
						// A message box is recognised by its type name, and its text is read from
						// the non-public field msgbox_text, so this works only where boxes are
						// forms of that type with that field.
						seen.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
						form.Close();
					}
					else if (!seen.Contains(form.Name))
					{
						seen.Add(form.Name);
						if (form is MainForm)
							((Button)form.Controls[0]).PerformClick();
					}
			};
			timer.Start();
			try
			{
				action();
			}
			finally
			{
				// Disposing in finally stops the timer even when the action's assertion fails, so
				// it cannot act on forms opened by later tests.
				timer.Dispose();
			}
			return seen;
		}

		static object Call(string method, params object[] args)
		{
			// Non-public static methods such as CheckForMSDE and Main are reached by reflection;
			// an exception they throw arrives wrapped in TargetInvocationException.
			return typeof(MainForm).GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, args);
		}

		static void StopService(string instance)
		{
			foreach (ServiceController service in ServiceController.GetServices())
				if (service.ServiceName == "MSSQL$" + instance && service.Status == ServiceControllerStatus.Running)
					service.Stop();
		}

		static void Remove(string instance)
		{
			StopService(instance);
			// The data root is read before the keys are deleted, because its path is known only
			// from the Setup key.
			using (RegistryKey setup = Registry.LocalMachine.OpenSubKey(Instances + instance + "\\Setup"))
				if (setup != null && Directory.Exists((string)setup.GetValue("SQLDataRoot")))
					Directory.Delete((string)setup.GetValue("SQLDataRoot"), true);
			Registry.LocalMachine.DeleteSubKeyTree(Instances + instance, false);
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Instances))
				if (key != null && key.SubKeyCount == 0)
					Registry.LocalMachine.DeleteSubKey(Instances);
			// Passing false makes a missing key no error, so Remove also works when nothing is
			// installed.
			Registry.LocalMachine.DeleteSubKeyTree("SYSTEM\\CurrentControlSet\\Services\\MSSQL$" + instance, false);
		}

		static string DataRoot(string instance)
		{
			return (string)Registry.LocalMachine.OpenSubKey(Instances + instance + "\\Setup").GetValue("SQLDataRoot");
		}

		[Fact]
		public void IsProcessRunningCountsEveryProcessOfTheName()
		{
			string program = Path.Combine(Path.GetTempPath(), "launchsleep");
			// The copy gives the processes the name launchsleep, and two are started so the check
			// must succeed with more than one match.
			File.Copy("/bin/sleep", program, true);
			Process[] processes = { Process.Start(program, "60"), Process.Start(program, "60") };
			try
			{
				Assert.True(MainForm.IsProcessRunning("launchsleep"));
				Assert.False(MainForm.IsProcessRunning("nosuchprocess"));
			}
			finally
			{
				foreach (Process process in processes)
				{
					process.Kill();
					process.WaitForExit();
				}
				File.Delete(program);
			}
		}

		[Fact]
		public void ProductInstallerRunsTheSetupOfTheFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "launchsetup");
			Directory.CreateDirectory(Path.Combine(folder, "Setup"));
			try
			{
				// Without Setup/setup.exe the call fails and shows exactly one message box.
				Assert.Single(Run(() => Assert.False(MainForm.InstallAxapta(folder))));
				File.WriteAllText(Path.Combine(folder, "Setup", "setup.exe"), "#!/bin/sh\nexit 3\n");
				Process.Start("chmod", "+x " + Path.Combine(folder, "Setup", "setup.exe")).WaitForExit();
				// A script exiting 3 makes the call fail silently and leaves its exit code, as the
				// text "3", in AxaptaReturn.
				Assert.Empty(Run(() => Assert.False(MainForm.InstallAxapta(folder))));
				Assert.Equal("3", typeof(MainForm).GetField("AxaptaReturn", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
				Assert.Empty(Run(() => Assert.True(MainForm.InstallAxapta(Application.StartupPath))));
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void InstallMSDEInstanceThenAttachDatabase()
		{
			Remove("LAUNCHTEST");
			try
			{
				Assert.Empty(Run(() => Assert.True(MainForm.InstallMSDEInstance("LAUNCHTEST", "<SA_PASSWORD>"))));
				Assert.True((bool)Call("CheckForMSDE", "LAUNCHTEST"));
				Assert.Contains(ServiceController.GetServices(), service => service.ServiceName == "MSSQL$LAUNCHTEST" && service.Status == ServiceControllerStatus.Running);
				Assert.False(MainForm.InstallMSDEInstance("LAUNCHTEST", "<SA_PASSWORD>"));

				// No data files exist yet, so the server refuses the attach and the single box
				// ends with this text.
				Assert.EndsWith("Could not create database.", Run(() => Assert.False(MainForm.AttachDatabase("LAUNCHTEST", "TESTDB"))).Single());
				foreach (string file in new[] { "AXDB_Data.MDF", "AXDB_Log.LDF" })
					File.WriteAllText(Path.Combine(DataRoot("LAUNCHTEST"), "Data", file), "");
				Assert.Empty(Run(() => Assert.True(MainForm.AttachDatabase("LAUNCHTEST", "TESTDB"))));
				Assert.Contains("already exists", Run(() => Assert.False(MainForm.AttachDatabase("LAUNCHTEST", "TESTDB"))).Single());
				StopService("LAUNCHTEST");
				// Clearing the pools forces a new connection, so the stopped server is actually
				// contacted.
				System.Data.SqlClient.SqlConnection.ClearAllPools();
				Assert.EndsWith("Could not connect to database server.", Run(() => Assert.False(MainForm.AttachDatabase("LAUNCHTEST", "TESTDB"))).Single());
			}
			finally
			{
				Remove("LAUNCHTEST");
			}
		}

		[Fact]
		public void MainInstallsCopiesAndAttaches()
		{
			Remove("AXMSDE001");
			try
			{
				// With no arguments, Main is expected to show frmWait, then a success box, then
				// MainForm, installing AXMSDE001 and attaching AXDB.
				Assert.Equal(new[] { "frmWait", "MSDE installed successfully", "MainForm" }, Run(() => Call("Main", new object[] { new string[0] })));
				foreach (string file in new[] { "AXDB_Data.MDF", "AXDB_Log.LDF" })
					Assert.Equal(FileAttributes.Normal, File.GetAttributes(Path.Combine(DataRoot("AXMSDE001"), "Data", file)));
				// Main has already attached AXDB, so a second attach gets the server's
				// already-exists error.
				Assert.Contains("already exists", Run(() => MainForm.AttachDatabase("AXMSDE001", "AXDB")).Single());
			}
			finally
			{
				Remove("AXMSDE001");
			}
		}

		[Fact]
		public void MainReportsTheRefusedInstall()
		{
			Remove("AXMSDE001");
			// A pre-existing service key makes the MSDE installer stub refuse, with exit code 1.
			Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\MSSQL$AXMSDE001").Close();
			try
			{
				List<string> seen = Run(() => Call("Main", new object[] { new string[0] }));
				// seen[1] holds the box text, so only the entries around it are compared here.
				Assert.Equal(new[] { "frmWait", "MainForm" }, new[] { seen[0], seen[2] });
				Assert.StartsWith("An error occured during setup of MSDE (1).", seen[1]);
				// The refused install must leave no instance key behind.
				Assert.Null(Registry.LocalMachine.OpenSubKey(Instances + "AXMSDE001"));
			}
			finally
			{
				Remove("AXMSDE001");
			}
		}
	}
}
