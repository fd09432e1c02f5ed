using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace DotNetGFNFix
{
	class Program
	{
		static void Main(string[] args)
		{
			string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "dotnet");
			string scriptPath = Path.Combine(Path.GetTempPath(), "dotnet-install.ps1");
			// The script is downloaded under another name and moved into place only on exit code
			// 0, so a failed or partial download never leaves scriptPath present, which would skip
			// the download on every later run.
			string downloadPath = scriptPath + ".download";
			bool failed = false;

			// Download install script only once
			if (!File.Exists(scriptPath))
			{
				Console.WriteLine("Downloading dotnet-install.ps1...");
				ProcessStartInfo downloadInfo = new ProcessStartInfo
				{
					FileName = "I:\\Apps\\SalsaNOW\\SilentApps\\Powershell\\pwsh.exe",
					Arguments = "-Command \"Invoke-WebRequest -Uri https://dot.net/v1/dotnet-install.ps1 -OutFile '" + downloadPath + "'\"",
					UseShellExecute = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					CreateNoWindow = true
				};

				using (Process downloadProcess = new Process())
				{
					downloadProcess.StartInfo = downloadInfo;
					downloadProcess.Start();
					// Standard error is read asynchronously while standard output is drained, so
					// neither redirected pipe can fill and stall the child.
					Task<string> downloadError = downloadProcess.StandardError.ReadToEndAsync();
					downloadProcess.StandardOutput.ReadToEnd();
					downloadProcess.WaitForExit();

					if (downloadProcess.ExitCode == 0)
					{
						File.Move(downloadPath, scriptPath, true);
					}
					else
					{
						Console.WriteLine($"Download failed (exit code {downloadProcess.ExitCode}): {downloadError.Result.Trim()}");
					}
				}
			}

			// List of .NET versions to install
			string[] versions = { "5.0", "6.0", "7.0", "8.0", "9.0", "10.0" };

			// Install missing .NET versions
			foreach (string version in versions)
			{
				// Versions whose runtime is already under installDir are skipped, so a rerun
				// installs only what is missing.
				if (IsDotnetVersionInstalled(version, installDir))
				{
					Console.WriteLine($".NET {version} is already installed. Skipping...");
					continue;
				}

				Console.WriteLine($"Installing .NET {version}...");

				ProcessStartInfo processInfo = new ProcessStartInfo
				{
					FileName = "I:\\Apps\\SalsaNOW\\SilentApps\\Powershell\\pwsh.exe",
					Arguments = $"-File \"{scriptPath}\" -Channel {version} -InstallDir \"{installDir}\"",
					UseShellExecute = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					CreateNoWindow = true
				};

				using (Process process = new Process())
				{
					process.StartInfo = processInfo;
					process.Start();
					Task<string> error = process.StandardError.ReadToEndAsync();
					process.StandardOutput.ReadToEnd();
					process.WaitForExit();

					if (process.ExitCode != 0)
					{
						failed = true;
						Console.WriteLine($"Installing .NET {version} failed (exit code {process.ExitCode}): {error.Result.Trim()}");
					}
				}
			}

			if (failed)
			{
				Console.WriteLine("Some .NET versions were not installed.");
				Environment.Exit(1);
			}

			Console.WriteLine("All done!");
		}

		static bool IsDotnetVersionInstalled(string version, string installDir)
		{
			string dotnetSharedPath = Path.Combine(installDir, "shared", "Microsoft.NETCore.App");

			if (!Directory.Exists(dotnetSharedPath))
			{
				return false;
			}

			string[] directories = Directory.GetDirectories(dotnetSharedPath);

			foreach (string dir in directories)
			{
				// A version counts as present when its channel text appears anywhere in a runtime
				// folder's path, e.g. "8.0" in "8.0.0".
				if (dir.Contains(version))
				{
					return true;
				}
			}

			return false;
		}
	}
}
