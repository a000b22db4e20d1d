/*
 * Prepares the machine at setup time, then registers the assembly for COM. Install first deletes
 * .inf files under the Windows inf folder whose text matches jungo, VID_1245 and 6.2.3. It then
 * runs WDReg.exe from the assembly's own folder against five .inf files, then registers the
 * assembly for COM. Uninstall only removes that COM registration. Any failure in either step
 * reaches the setup host as an InstallException wrapping the cause.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Configuration.Install;
using System.ComponentModel;
using System.Collections;
using System.Runtime.InteropServices;
using System.IO;


namespace CustomInstall
{
	//This is the class that VS calls to set up registration
	[RunInstallerAttribute(true)]
	public class GVInstaller : Installer
	{
		public GVInstaller()
		{
		}
		/// <summary>
		/// Launches WDReg.exe from the assembly's folder five times, reusing one Process object
		/// with only the arguments changed; it neither reads the redirected output nor waits, so
		/// the runs are not ordered against each other.
		/// </summary>
		public void RunWDReg()
		{
			Process cmdProcess = new Process();
			cmdProcess.EnableRaisingEvents=false;
			string loc=this.GetType().Assembly.Location;
			string path=Path.GetDirectoryName(loc);
			cmdProcess.StartInfo.FileName=path+@"\WDReg.exe";
			cmdProcess.StartInfo.Arguments="-inf windrvr6.inf -log log.txt install";
			cmdProcess.StartInfo.CreateNoWindow=true;
			cmdProcess.StartInfo.UseShellExecute=false;
			cmdProcess.StartInfo.RedirectStandardOutput = true;
			cmdProcess.Start();

			cmdProcess.StartInfo.Arguments=" -inf MG2.inf -silent -log log.txt Install";
			cmdProcess.Start();

			cmdProcess.StartInfo.Arguments=" -inf EP4PUSB.inf -silent -log log.txt Install";
			cmdProcess.Start();

			cmdProcess.StartInfo.Arguments=" -inf EPLTUSB.inf -silent -log log.txt Install";
			cmdProcess.Start();

			cmdProcess.StartInfo.Arguments=" -inf 35DL.inf -silent -log log.txt Install";
			cmdProcess.Start();
		}
		/// <summary>
		/// Same five WDReg.exe runs, but one after another: each run's output is drained and its
		/// exit awaited before the next start. bInstall false swaps the trailing verb, so the first
		/// call becomes "-inf windrvr6.inf -log log.txt uninstall".
		/// </summary>
		public void RunWDReg(bool bInstall)
		{
			Process cmdProcess = new Process();
			cmdProcess.EnableRaisingEvents=false;
			string loc=this.GetType().Assembly.Location;
			string path=Path.GetDirectoryName(loc);
			string arg=" install";
			cmdProcess.StartInfo.FileName=path+@"\WDReg.exe";
			
			if (!bInstall)
			{
				arg=" uninstall";
			}
			cmdProcess.StartInfo.Arguments="-inf windrvr6.inf -log log.txt" + arg;
			
			cmdProcess.StartInfo.CreateNoWindow=true;
			cmdProcess.StartInfo.UseShellExecute=false;
			cmdProcess.StartInfo.RedirectStandardOutput = true;
			// Relative names such as windrvr6.inf and log.txt resolve against the installer's
			// folder because of this working directory.
			cmdProcess.StartInfo.WorkingDirectory=path;
			cmdProcess.Start();
			// Reading standard output to the end before WaitForExit keeps the child from blocking
			// on a full output pipe.
			cmdProcess.StandardOutput.ReadToEnd();
			cmdProcess.WaitForExit();
			
			cmdProcess.StartInfo.Arguments=" -inf MG2.inf -silent -log log.txt" + arg;
			cmdProcess.Start();
			cmdProcess.StandardOutput.ReadToEnd();
			cmdProcess.WaitForExit();

			cmdProcess.StartInfo.Arguments=" -inf EP4PUSB.inf -silent -log log.txt" + arg;
			cmdProcess.Start();
			cmdProcess.StandardOutput.ReadToEnd();
			cmdProcess.WaitForExit();

			cmdProcess.StartInfo.Arguments=" -inf EPLTUSB.inf -silent -log log.txt" + arg;
			cmdProcess.Start();
			cmdProcess.StandardOutput.ReadToEnd();
			cmdProcess.WaitForExit();

			cmdProcess.StartInfo.Arguments=" -inf 35DL.inf -silent -log log.txt" + arg;
			cmdProcess.Start();
			cmdProcess.StandardOutput.ReadToEnd();
			cmdProcess.WaitForExit();
			cmdProcess.Close();
		}
		//This override is the part called by VS to install your component
		public override void Install(IDictionary stateSaver)
		{
			base.Install(stateSaver);
			try
			{
				// Matching .inf files are deleted before WDReg installs the drivers.
				UninstallJungo();
				RunWDReg(true);

				//register assembly for COM
				RegistrationServices regsrv = new RegistrationServices();
				// SetCodeBase records the assembly's file path in the COM registration so clients
				// can load it from the install folder.
				if(!regsrv.RegisterAssembly(this.GetType().Assembly,AssemblyRegistrationFlags.SetCodeBase))
				{
					// A failed COM registration stops the install: the catch below hands every
					// error on as an InstallException.
					throw new InstallException("Failed To Register for COM");
				}
			}
			catch(Exception e)
			{
				throw new InstallException(e.Message, e);
			}
		}

		//this is the override VS calls to uninstall your component
		public override void Uninstall(IDictionary savedState)
		{
			try
			{
				base.Uninstall(savedState);
				RegistrationServices regsrv = new RegistrationServices();
				if(!regsrv.UnregisterAssembly(this.GetType().Assembly))
				{
					throw new InstallException("Failed To Unregister for COM");
				}
			}
			catch(Exception e)
			{
				throw new InstallException(e.Message, e);
			}
		}

		private void UninstallJungo()
		{
			// The inf folder is found from the system folder's parent: C:\Windows\System32 cut
			// after its last backslash gives C:\Windows\, then inf is appended.
			string path = Environment.GetFolderPath(Environment.SpecialFolder.System);
			int i = path.LastIndexOf(@"\");
			path = path.Substring(0,i + 1);
			path += @"inf";
			// Every file in that folder is checked regardless of extension, and selected is sized
			// for the case where all of them match.
			string[] lists = Directory.GetFiles(path,"*.*");
			string[] selected=new string[lists.Length];
			int j=0;
			string lstSelected="";
			
			for(int ifile=0;ifile < lists.Length;ifile++)
			{
				if(FindJungo(lists[ifile])== true)
				{
					selected[j] = lists[ifile];
					lstSelected += lists[ifile] + ",";
					j++;
				}
			}
			// lstSelected only signals whether any file matched; j holds how many entries of
			// selected are filled.
			if(lstSelected != "")
			{
				for(int ifile=0;ifile<j;ifile++)
				{
					// A read-only file is made normal first, since File.Delete throws on read-only
					// files.
					if ((File.GetAttributes(selected[ifile])&FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
					{
						File.SetAttributes(selected[ifile],FileAttributes.Normal);
					}

					File.Delete(selected[ifile]);
				}
			}
		}
		
		/// <summary>
		/// The three patterns are tested as case-insensitive regular expressions, each only after
		/// the previous one matched.
		/// </summary>
		private bool FindJungo(string fn)
		{
			bool bRet=false;
			const string m = @"jungo";
			const string vendor = @"VID_1245";
			const string version = @"6.2.3";
			try
			{
				Regex mRx = new Regex(m,RegexOptions.IgnoreCase);
				string str;
				
				// Whole files are read into memory; a file that can't be read is skipped.
				using(TextReader tr = File.OpenText(fn))
				{
					str = tr.ReadToEnd();
				}
				Match match = mRx.Match(str);
				// Only a file that names "jungo", the vendor and the version returns true.
				if (match.Success)
				{
					Regex vRx = new Regex(vendor,RegexOptions.IgnoreCase);
					match = vRx.Match(str);
					if (match.Success)
					{
						Regex verRx=new Regex(version,RegexOptions.IgnoreCase);
						match = verRx.Match(str);
						if (match.Success)
						{
							bRet = true;
						}
					}
				}			
			}
			catch(FileNotFoundException)
			{
				Console.WriteLine("-- file " + fn +" not found");
			}
			catch(IOException)
			{
				Console.WriteLine("-- file " + fn +" not read");
			}
			catch(UnauthorizedAccessException)
			{
				Console.WriteLine("-- file " + fn +" not read");
			}
			return bRet;
		}
	}
}
