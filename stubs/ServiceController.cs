// Stand-in for Windows' service control (System.ServiceProcess), which Mono does not implement on Linux.
// Services are the subkeys of HKLM\SYSTEM\CurrentControlSet\Services; Start() runs the ImagePath
// command line and keeps the process id in the service's value Pid. Mono's registry gives key names back
// lowercased, so a service's name is read from its DisplayName, which an instance's service has the same.
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus { Stopped = 1, Running = 4 }

	public class ServiceController
	{
		const string Services = "SYSTEM\\CurrentControlSet\\Services";

		public string ServiceName { get; private set; }

		public ServiceControllerStatus Status
		{
			get { return Process() == null ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running; }
		}

		public static ServiceController[] GetServices()
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Services))
				return key.GetSubKeyNames().Select(name => new ServiceController { ServiceName = (string)key.OpenSubKey(name).GetValue("DisplayName", name) }).ToArray();
		}

		public void Start()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Services + "\\" + ServiceName, true))
			{
				string image = (string)key.GetValue("ImagePath");
				int end = image.IndexOf('"', 1);
				// Own pipes instead of the caller's handles, so the service never holds the caller's output.
				ProcessStartInfo info = new ProcessStartInfo(image.Substring(1, end - 1), image.Substring(end + 1))
				{ UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
				key.SetValue("Pid", System.Diagnostics.Process.Start(info).Id);
			}
		}

		public void Stop()
		{
			Process process = Process();
			if (process != null)
			{
				process.Kill();
				process.WaitForExit();
			}
		}

		Process Process()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Services + "\\" + ServiceName))
			{
				try
				{
					Process process = System.Diagnostics.Process.GetProcessById((int)key.GetValue("Pid", 0));
					return process.HasExited ? null : process;
				}
				catch (ArgumentException)
				{
					return null;
				}
			}
		}
	}
}
