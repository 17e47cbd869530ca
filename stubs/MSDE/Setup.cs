// Stand-in for the database engine's installer (Setup\MSDE\setup.exe): registers a named instance,
// its data root and its stopped service MSSQL$<instance>, whose program is sqlservr.exe beside it.
using System;
using System.IO;
using Microsoft.Win32;

/// <summary>
/// Unlike the real setup, this stub writes the sa password into the registry, where Server reads
/// it.
/// </summary>
static class Setup
{
	static int Main(string[] args)
	{
		string instance = null, password = "", mode = "";
		foreach (string arg in args)
		{
			string[] pair = arg.Split(new[] { '=' }, 2);
			switch (pair[0].ToUpperInvariant())
			{
				case "INSTANCENAME": instance = pair[1]; break;
				case "SAPWD": password = pair[1]; break;
				case "SECURITYMODE": mode = pair[1]; break;
			}
		}
		if (string.IsNullOrEmpty(instance))
			return Refuse("INSTANCENAME is missing.");
		string setupKey = "SOFTWARE\\Microsoft\\Microsoft SQL Server\\" + instance + "\\Setup";
		string serviceKey = "SYSTEM\\CurrentControlSet\\Services\\MSSQL$" + instance;
		if (Registry.LocalMachine.OpenSubKey(setupKey) != null || Registry.LocalMachine.OpenSubKey(serviceKey) != null)
			return Refuse("The instance " + instance + " already exists.");
		string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MSSQL$" + instance);
		Directory.CreateDirectory(Path.Combine(root, "Data"));
		using (RegistryKey key = Registry.LocalMachine.CreateSubKey(setupKey))
		{
			key.SetValue("SQLDataRoot", root);
			key.SetValue("SAPassword", password);
			key.SetValue("SQLLogins", mode.Equals("SQL", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
		}
		// The launcher starts this program by a path with backslashes.
		string folder = Path.GetDirectoryName(typeof(Setup).Assembly.Location.Replace('\\', '/'));
		using (RegistryKey key = Registry.LocalMachine.CreateSubKey(serviceKey))
		{
			key.SetValue("DisplayName", "MSSQL$" + instance);
			key.SetValue("ImagePath", "\"" + Path.Combine(folder, "sqlservr.exe") + "\" -s" + instance);
		}
		return 0;
	}

	static int Refuse(string reason)
	{
		Console.Error.WriteLine(reason);
		return 1;
	}
}
