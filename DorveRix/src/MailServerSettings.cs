/*
 * Mail-server settings: an EmailService block holding server, username and password hash, plus a
 * logging switch.
 */
using LORROLIO.Libraries;

namespace DalviLio
{
	public class MailServerSettings : SettingsBase
	{
		public EmailService EmailService { get; set; }
		public bool Logging { get; set; }
	}

	public class EmailService
	{
		public string Server { get; set; }
		public string Username { get; set; }
		public string PasswordHash { get; set; }
	}
}
