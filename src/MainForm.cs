/*
 * Installs a named SQL Server instance when its registry Setup key is missing, then puts a
 * prepared database on it and runs the application's setup program, all from the static Main
 * before the Exit form starts. Main shows frmWait and calls the steps in a fixed order:
 * CheckForMSDE, InstallMSDEInstance (which runs LaunchMSDESetup and then starts the service),
 * CopyDatabase (which stops and restarts the service around the file copy), AttachDatabase and
 * InstallAxapta. Most steps show their own error in a message box and return false. Exit codes
 * from the two setup programs are kept as text in MSDEReturn and AxaptaReturn for Main's messages.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using System.ServiceProcess;
using System.IO;
using System.Data.SqlClient;

namespace Launch
{
	public partial class frmWait : System.Windows.Forms.Form
	{
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public frmWait()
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
			if( disposing && components != null )
				components.Dispose();
			base.Dispose( disposing );
		}
	}



	/// <summary>
	/// Window with a single Exit button, run by Main only after every setup step has finished.
	/// </summary>
	public class MainForm : Form
	{
		private Button button1;
		/// <summary>
		///  Required designer variable.
		/// </summary>
		private Container components = null;

		/// <summary>
		/// args is accepted but not used; the constructor only builds the controls.
		/// </summary>
		public MainForm(string[] args)
		{
			InitializeComponent();
		}

		/// <summary>
		///  Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Places the one button at (304,16) in a 392x53 client area and loads the form icon from
		/// the resources embedded for MainForm.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.button1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			//
			// button1
			//
			this.button1.Location = new System.Drawing.Point(304, 16);
			this.button1.Name = "button1";
			this.button1.TabIndex = 0;
			this.button1.Text = "Exit";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			//
			// MainForm
			//
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(392, 53);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
					this.button1});
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "MainForm";
			this.Text = "Microsoft Business Solutions–Axapta 3.0 SP3 Demo";
			this.ResumeLayout(false);

		}

		/// <summary>
		/// Closing this form ends Application.Run in Main, and the process with it.
		/// </summary>
		private void button1_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		///  The main entry point for the application.
		/// </summary>

		private static string MSDEReturn = "";
		/// <summary>
		/// Holds "0" until InstallAxapta sees a nonzero exit code; MSDEReturn starts empty and is
		/// set the same way by LaunchMSDESetup.
		/// </summary>
		private static string AxaptaReturn = "0";
		/// <summary>
		/// Windows Forms needs a single-threaded apartment on the UI thread.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{

			bool bResult = true;
			string InstanceName = "AXMSDE001";
			string SAPwd = "<SA_PASSWORD>";
			string DatabaseName="AXDB";	

			// No message loop runs yet, so Refresh paints the wait window by hand before the
			// blocking steps begin.
			frmWait Wait = new frmWait();
			Wait.Show();
			Wait.Refresh();
			// Installation runs only when the Setup key is absent; if it exists, bResult stays
			// true and the flow goes straight to the success message and the copy and attach
			// steps.
			if (CheckForMSDE(InstanceName)==false)
				bResult = InstallMSDEInstance(InstanceName,SAPwd);
			if (bResult==false)
			{
				// Exit code 3010 is treated as success that needs a restart, as the message says;
				// any other failure, including an empty MSDEReturn when setup threw, gets the
				// generic message.
				if (MSDEReturn.Equals("3010"))
					System.Windows.Forms.MessageBox.Show("MSDE installed successfully but a restart\n is required to complete the install.","Microsoft Axapta Setup");
				else
					System.Windows.Forms.MessageBox.Show("An error occured during setup of MSDE ("+MSDEReturn +").\n\nMake sure the MSDE instance "+InstanceName+" doesn't exist and try again.\n\nThe MSDE instance can be uninstalled from Control Panel,\nAdd or Remove Programs","Microsoft Axapta Setup");
			}
			else
			{
				System.Windows.Forms.MessageBox.Show("MSDE installed successfully","Microsoft Axapta Setup");
				// The && chain evaluates left to right, so attach runs only after a good copy and
				// setup only after a good attach; if setup.exe cannot start, InstallAxapta shows
				// its own box and this one follows with code 0.
				if (CopyDatabase(InstanceName) && AttachDatabase(InstanceName, DatabaseName) && InstallAxapta(Application.StartupPath)==false)
					System.Windows.Forms.MessageBox.Show("An error occured during setup ("+AxaptaReturn+").","An error occured");
			}
			// The wait window closes before Application.Run blocks on the Exit form.
			Wait.Close();
			Application.Run(new MainForm(args));
		}
		/// <summary>
		/// The presence of the Setup subkey alone counts as installed. A registry error is shown
		/// and counted as not installed, which sends Main into installation.
		/// </summary>
		static bool CheckForMSDE(string InstanceName)
		{
			try
			{
				RegistryKey regLocalMachine = Registry.LocalMachine;
				RegistryKey regSetupSubkey = regLocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\"+InstanceName+"\\Setup");
				if(regSetupSubkey == null)
				{
					return false;
				}
				regSetupSubkey.Close();
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(e.Message,"Microsoft Axapta Setup");
				return false;
			}

			return true;
		}
		/// <summary>
		/// Overwrites the instance's Data files with those under StartupPath\Setup\Data. If
		/// SQLDataRoot names a folder that does not exist, nothing is copied and true is still
		/// returned. A missing key or value throws on GetValue or ToString and is caught by the
		/// outer handler.
		/// </summary>
		static bool CopyDatabase(string InstanceName)
		{
			try
			{
				RegistryKey regLocalMachine = Registry.LocalMachine;
				RegistryKey regSetupSubkey = regLocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\"+InstanceName+"\\Setup");
				string strSQLDataPath=regSetupSubkey.GetValue("SQLDataRoot").ToString();
				regSetupSubkey.Close();
				string strPathToAxapta = System.Windows.Forms.Application.StartupPath + "\\Setup\\Data";
				DirectoryInfo dirSQLDataPath = new DirectoryInfo(strSQLDataPath);
				if(dirSQLDataPath.Exists)
				{
					try
					{
						StopMSDEInstance(InstanceName); //You must first stop the MSDE instance
						// The true argument lets an existing file of the same name be replaced.
						File.Copy(strPathToAxapta +"\\AXDB_Data.MDF", strSQLDataPath +"\\Data\\AXDB_Data.MDF",true);
						File.Copy(strPathToAxapta +"\\AXDB_Log.LDF", strSQLDataPath +"\\Data\\AXDB_Log.LDF",true);
						// Normal clears any other attributes, such as read-only, from the copied
						// files so the server can open them.
						File.SetAttributes(strSQLDataPath +"\\Data\\AXDB_Data.MDF", FileAttributes.Normal);
						File.SetAttributes(strSQLDataPath +"\\Data\\AXDB_Log.LDF", FileAttributes.Normal);
						StartMSDEInstance(InstanceName);
					}
					catch(System.SystemException exc)
					{
						// The service is restarted on failure too, so a failed copy does not leave
						// the instance stopped.
						StartMSDEInstance(InstanceName);
						System.Windows.Forms.MessageBox.Show(exc.Message + "\n\nCould not copy database.", "An error occured");
						return false;
					}					
				}
			}
			catch(Exception e)
			{
				System.Windows.Forms.MessageBox.Show(e.Message, "An error occured");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Connects to master on the local named instance with SQL authentication and calls
		/// sp_attach_db with the two files that CopyDatabase placed, so the service must already be
		/// running. A failure to connect or to attach shows a message and returns false.
		/// </summary>
		public static bool AttachDatabase(string InstanceName, string DatabaseName)
		{
			try
			{
				RegistryKey regLocalMachine = Registry.LocalMachine;
				RegistryKey regSetupSubkey = regLocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\"+InstanceName+"\\Setup");
				string strSQLDataPath = regSetupSubkey.GetValue("SQLDataRoot").ToString();
				regSetupSubkey.Close();
				// Windows paths ignore case, so these lower-case extensions name the same files
				// that CopyDatabase wrote.
				string MDFPath=strSQLDataPath + "\\Data\\AXDB_Data.mdf";
				string LDFPath=strSQLDataPath +"\\Data\\AXDB_Log.ldf";
				// (local)\name addresses a named instance on this machine; the sa password is the
				// same literal that Main passes to setup.
				System.Data.SqlClient.SqlConnection SqlConnection1 = new System.Data.SqlClient.SqlConnection("Server=(local)\\"+InstanceName+";UId=sa;PWD=<SA_PASSWORD>;Database=master");
				try
				{
					SqlConnection1.Open();
				}
				catch (System.SystemException exc)
				{
					System.Windows.Forms.MessageBox.Show(exc.Message + "\n\nCould not connect to database server.", "An error occured");
					return false;
				}	
				System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand("sp_attach_db", SqlConnection1);
				cmd.CommandType = System.Data.CommandType.StoredProcedure;
				cmd.Parameters.Add("@dbname", System.Data.SqlDbType.NVarChar).Value = DatabaseName;
				cmd.Parameters.Add("@filename1", System.Data.SqlDbType.NVarChar).Value = MDFPath;
				cmd.Parameters.Add("@filename2", System.Data.SqlDbType.NVarChar).Value = LDFPath;
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (System.SystemException exc)
				{
					SqlConnection1.Close();
					System.Windows.Forms.MessageBox.Show(exc.Message + "\n\nCould not create database.", "An error occured");
					return false;
				}	
				cmd.Connection.Close();
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(e.Message, "An error occured");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Runs Setup\setup.exe under Path and blocks until it exits; only exit code 0 counts as
		/// success.
		/// </summary>
		public static bool InstallAxapta(string Path)
		{
			try
			{
				Process p = new Process();	
				p.StartInfo.FileName = Path + "\\Setup\\setup.exe";
				p.StartInfo.Arguments = "";
				p.Start();
				Thread.Sleep(5000);
				p.WaitForExit();
				if(p.ExitCode != 0)
				{
					// For example, exit code 2 becomes "2" in Main's message.
					AxaptaReturn = Convert.ToString(p.ExitCode);
					return false;
				}	

			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(e.Message, "An error occured");
				return false;
			}
			return true;
		}

		/// <summary>
		/// After setup succeeds, starts the instance service if it is not running.
		/// ServiceController.Start does not wait for the Running state, so the fixed sleeps are the
		/// only time allowed for settling.
		/// </summary>
		public static bool InstallMSDEInstance(string InstanceName, string InstancePWD)
		{
			bool result = true;
			try
			{
				result =  LaunchMSDESetup(InstanceName, InstancePWD, Application.StartupPath);
				if( result == true)
				{
					Thread.Sleep(5000);
                    ServiceController[] services = ServiceController.GetServices();
					foreach (ServiceController sc in services) 
					{
						// A named instance runs as a service called MSSQL$ plus the instance name,
						// here MSSQL$AXMSDE001.
						if (sc.ServiceName == "MSSQL$"+InstanceName)
						{
							if (sc.Status != ServiceControllerStatus.Running)
							{
								sc.Start();
							}
						}
					}  
				}
				else
					return false;
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(e.Message, "An error occured (3)");
				return false;
			}
			Thread.Sleep(5000);
			return true;
		}

		public static bool IsProcessRunning(string ProcessName)
		{
			try
			{
				System.Diagnostics.Process[] arrProcesses = System.Diagnostics.Process.GetProcessesByName(ProcessName);
				// Any match counts as running, so the polling loop in LaunchMSDESetup stops only
				// when no process of the name is left.
				if(arrProcesses.Length >= 1)
					return true;
				else
					return false;
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(e.Message, "An error occured (7)");
				// On error this reports running, which keeps the polling loop in LaunchMSDESetup
				// waiting.
				return true;
			}
		}

		/// <summary>
		/// Passes the instance name and sa password in quotes with SQL authentication mode on
		/// setup.exe's command line.
		/// </summary>
		public static bool LaunchMSDESetup(string InstanceName, string SAPwd, string Path)
		{
			try
			{
				Process p = new Process();	
				p.StartInfo.FileName = Path + "\\Setup\\MSDE\\setup.exe";
				p.StartInfo.Arguments = "INSTANCENAME=\""+InstanceName+"\" SAPWD=\""+SAPwd+"\" SECURITYMODE=SQL";
				p.Start();
				Thread.Sleep(5000);
				// setup.exe may hand off to other processes named "setup", so this polls by name
				// rather than trusting p.WaitForExit; the loop ends only when no such process is
				// left.
				while(IsProcessRunning("setup") == true)
					Thread.Sleep(5000);
				// A nonzero code is stored as text in MSDEReturn, which Main compares with "3010".
				if(p.ExitCode != 0)
				{
					MSDEReturn = Convert.ToString(p.ExitCode);
					return false;
				}	
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(e.Message, "An error occured (4)");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Stop does not wait for the service to stop, so the 5-second sleep is the only pause
		/// before CopyDatabase overwrites the files; CopyDatabase ignores the returned value.
		/// </summary>
		private static bool StopMSDEInstance(string InstanceName)
		{
			try
			{
                ServiceController[] services = ServiceController.GetServices();
				foreach (ServiceController sc in services) 
				{
					if (sc.ServiceName == "MSSQL$"+InstanceName)
					{
						if (sc.Status == ServiceControllerStatus.Running)
						{
							sc.Stop();
						}
					}
				}  
				Thread.Sleep(5000);
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(e.Message, "An error occured (5)");
				return false;
			}
			return true;
		}

		/// <summary>
		/// If no service has the MSSQL$ name, nothing is started, yet the sleep still runs and true
		/// is returned.
		/// </summary>
		private static bool StartMSDEInstance(string InstanceName)
		{
			try
			{
                ServiceController[] services = ServiceController.GetServices();
				foreach (ServiceController sc in services) 
				{
					if (sc.ServiceName == "MSSQL$"+InstanceName)
					{
						if (sc.Status != ServiceControllerStatus.Running)
						{
							sc.Start();
						}
					}
				}  
				Thread.Sleep(5000);
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(e.Message, "An error occured (6)");
				return false;
			}
			return true;
		}
	}
}
