/*
 * Tests the DorveRix service: its installer uses the service's own name, and a start with settings
 * naming no email server logs an error to Log.txt. Sharing the Settings collection with RelayTests
 * keeps xUnit from running the two classes in parallel over one settings file.
 */
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace DalviLio.Tests
{
	[Collection("Settings")]
	public class ServiceTests
	{
		public static readonly string Folder = Path.GetDirectoryName(typeof(DorveRix).Assembly.Location);

		internal static void WriteSettings(string json)
		{
			// Written whole and then put in place, so that the service sees one change.
			string file = Path.Combine(Folder, "MailServerSettings.json");
			File.WriteAllText(file + ".new", json);
			// File.Replace throws if MailServerSettings.json does not exist yet, so that file must
			// already sit beside the assembly.
			File.Replace(file + ".new", file, null);
		}

		[Fact]
		public void InstallerInstallsTheServiceByItsName()
		{
			ServiceInstaller installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
			Assert.Equal(new DorveRix().ServiceName, installer.ServiceName);
		}

		[Fact]
		public void StartWithoutServerLogsItToTheFile()
		{
			string log = Path.Combine(Folder, "Log.txt");
			File.Delete(log);
			WriteSettings("{ \"Logging\": true }");
			new DorveRix().Start();
			Assert.Contains("ERROR: Email Service not set", File.ReadAllText(log));
		}
	}
}
