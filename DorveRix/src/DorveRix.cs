/*
 * Runs as a Windows service that asks an HTTP endpoint for queued mail, sends each message over
 * SMTP and reports the outcome back to the same endpoint. OnStart loads settings, creates a
 * cancellation source and starts BeginPolling, which calls Poll repeatedly until the token is
 * cancelled. Each Poll fetches one response from EmailQueue, parses it with EmailMessage.Load,
 * calls SendMail and then posts success or failure to MailSend. A settings change triggers Reload,
 * which reloads the settings, cancels the running loop's token and starts a new loop with a fresh
 * one. The installer class registers the service under the same name.
 */
using LORROLIO.Libraries;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace DalviLio
{
	public class DorveRix : ServiceBase
	{
		/// <summary>
		/// Replaced on every reload; BeginPolling reads EmailService from this field on each loop
		/// iteration, so a running loop picks up newly loaded settings.
		/// </summary>
		private MailServerSettings _settings = null;
		/// <summary>
		/// Token source of the newest polling loop; Reload cancels it and swaps in a new one so
		/// older loops stop at their next check.
		/// </summary>
		private CancellationTokenSource _pollingToken;
		/// <summary>
		/// Serialises reloads so that two change notifications cannot interleave loading settings
		/// with swapping the token source.
		/// </summary>
		private readonly object _reloadLock = new object();

		public DorveRix()
		{
			this.ServiceName = "DorveRix";
		}

		/// <summary>
		/// Waits 3 seconds under the lock before loading, so a second notification that arrives
		/// meanwhile queues behind this one. The new loop is started outside the lock, while the
		/// old loop may still be finishing its current Poll.
		/// </summary>
		private void Reload()
		{
			try
			{
				lock (_reloadLock)
				{
					Log.WriteLine(LogLevel.Debug, "Reloading settings", null);
					Thread.Sleep(3000);
					this.LoadSettings();
					_pollingToken?.Cancel();
					_pollingToken = new CancellationTokenSource();
					Log.WriteLine(LogLevel.Debug, "Reloading done", null);
				}
				// A faulted loop is only logged; nothing restarts polling until the next reload.
				this.BeginPolling(_pollingToken.Token).ContinueWith((task) =>
				{
					Log.WriteLine(LogLevel.Warn, "BeginPolling Error", task.Exception);
				}, TaskContinuationOptions.OnlyOnFaulted);
			}
			catch (Exception error)
			{
				// Forces file logging for this one error, then turns it off whatever the settings
				// say.
				Log.LogToFile = true;
				Log.WriteLine(LogLevel.Warn, "Reload Error", error);
				Log.LogToFile = false;
			}
		}

		private void LoadSettings()
		{
			Log.WriteLine(LogLevel.Debug, "Loading settings", null);
			// Falls back to default settings when Load returns null, so _settings is never null
			// after this line.
			this._settings = SettingsHelperFile<MailServerSettings>.Load() ?? new MailServerSettings();
			// Registers the change callback on each newly loaded settings object.
			this._settings.MonitorChanges(delegate
			{
				Reload();
			});
			Log.LogToFile = this._settings.Logging;
			// Log server credentials are set only when a server is configured; otherwise the
			// previous values remain.
			if (!string.IsNullOrEmpty(this._settings.EmailService?.Server))
			{
				Log.Username = this._settings.EmailService?.Username;
				Log.Password = this._settings.EmailService?.PasswordHash;
				Log.LogServer = this._settings.EmailService?.Server;
			}
			AddLogHeader();
		}

		private void AddLogHeader()
		{
			AssemblyName executingAssemblyName = Assembly.GetExecutingAssembly().GetName();
			string executableName = executingAssemblyName.Name;
			Version version = executingAssemblyName.Version;
			Log.WriteLine(LogLevel.Debug, executableName + " " + version, null);
			// The separator line is written only when file logging is on.
			if (Log.LogToFile)
			{
				Log.WriteLine(LogLevel.Info, new string('-', 40), null);
			}
		}

		private async Task BeginPolling(CancellationToken token)
		{
			// With no server configured the loop never starts; only a later reload can start it.
			if (!string.IsNullOrEmpty(this._settings.EmailService?.Server))
			{
				Log.WriteLine(LogLevel.Info, "Polling started", null);
				int errors = 0;
				// Each Poll handles at most one message. An empty response returns at once, so the
				// pace then depends on how fast the server answers.
				while (!token.IsCancellationRequested)
				{
					await this.Poll(this._settings.EmailService, token, errors).ConfigureAwait(false);
				}
			}
			else
			{
				Log.WriteLine(LogLevel.Warn, "ERROR: Email Service not set", null);
			}
		}

		protected override void OnStart(string[] args)
		{
			LoadSettings();
			this._pollingToken = new CancellationTokenSource();
			// Returns as soon as the loop has been launched; its faults are only logged.
			this.BeginPolling(this._pollingToken.Token).ContinueWith((task) =>
			{
				Log.WriteLine(LogLevel.Warn, "Exception: " + task.Exception, task.Exception);
			}, TaskContinuationOptions.OnlyOnFaulted);
		}

		private async Task Poll(EmailService emailService, CancellationToken token, int counter)
		{
			// A retrieval failure (including a timeout or cancellation) lands in the first catch
			// and returns; the wait ends early if the token is already cancelled.
			string response = null;
			try
			{
				Log.WriteLine(LogLevel.Info, "Polling: " + emailService.Server, null);
				response = await this.RetreiveMail(emailService, token).ConfigureAwait(false);
			}
			catch (Exception)
			{
				Log.WriteLine(LogLevel.Debug, "Server not available: " + emailService.Server, null);
				// Blocks the thread for 60 s, or until a reload cancels the token.
				token.WaitHandle.WaitOne(60000);
				return;
			}
			EmailMessage emailMessage = null;
			try
			{
				// A null or empty body means nothing is queued, and the loop polls again.
				if (!string.IsNullOrEmpty(response))
				{
					Log.WriteLine(LogLevel.Debug, "Mail send request received", null);
					emailMessage = EmailMessage.Load(response);
					bool success = false;
					// Send failures are caught here so the outcome is still reported, with success
					// false. For example, a missing Subject makes SendMail throw, which is logged,
					// and then ReportMailSend posts success=false.
					try
					{
						await this.SendMail(emailMessage.EmailServer, emailMessage, token).ConfigureAwait(false);
						success = true;
					}
					catch (Exception error)
					{
						Log.WriteLine(LogLevel.Warn, string.Format("Sending mail with {0} failed (i): {1}", emailMessage.EmailServer, error.Message), error);
					}
					await this.ReportMailSend(emailService, emailMessage.Id, success, token).ConfigureAwait(false);
				}
			}
			catch (Exception exception)
			{
				// Cancellation during parsing or reporting ends Poll without waiting. Other
				// failures, such as a parse error or a failed report, are logged and followed by a
				// wait of up to 60 s.
				if (exception is OperationCanceledException)
				{
					Log.WriteLine(LogLevel.Debug, "Retreiving email stopped", null);
					return;
				}
				Log.WriteLine(LogLevel.Warn, string.Format("Sending mail with {0} failed: {1}", emailMessage?.EmailServer, exception.Message), exception);
				token.WaitHandle.WaitOne(60000);
			}
		}

		private async Task<string> RetreiveMail(EmailService emailService, CancellationToken token)
		{
			// The server address is joined with "EmailQueue" through Tools.AddSlash, and the login
			// and password are sent as form fields.
			Uri url = new Uri(Tools.AddSlash(emailService.Server) + "EmailQueue");
			KeyValuePair<string, string>[] keyValuePairs = new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("login", emailService.Username), new KeyValuePair<string, string>("password", emailService.PasswordHash) };
			FormUrlEncodedContent formData = new FormUrlEncodedContent(keyValuePairs);
			using (HttpClient client = new HttpClient
			{
				Timeout = new TimeSpan(0, 2, 0)
			})
			using (HttpResponseMessage answer = await client.PostAsync(url, formData, token))
			{
				return await answer.Content.ReadAsStringAsync();
			}
		}

		private async Task ReportMailSend(EmailService emailService, int messageId, bool success, CancellationToken token)
		{
			Log.WriteLine(LogLevel.Debug, "Notifying service of mail delivery", null);
			Uri url = new Uri(Tools.AddSlash(emailService.Server) + "MailSend");
			Log.WriteLine(LogLevel.Info, "Calling url: " + url, null);
			// The message id is sent as a decimal string. For example, id 42 that failed posts
			// mailId=42 and success=false.
			KeyValuePair<string, string>[] keyValuePairs = new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("login", emailService.Username), new KeyValuePair<string, string>("password", emailService.PasswordHash), new KeyValuePair<string, string>("mailId", "" + messageId), new KeyValuePair<string, string>("success", success ? "true" : "false") };
			FormUrlEncodedContent formData = new FormUrlEncodedContent(keyValuePairs);
			string response;
			using (HttpClient client = new HttpClient
			{
				Timeout = new TimeSpan(0, 2, 0)
			})
			using (HttpResponseMessage answer = await client.PostAsync(url, formData, token))
			{
				response = await answer.Content.ReadAsStringAsync();
			}
			Log.WriteLine(LogLevel.Info, "Service notified: " + response, null);
		}

		private async Task SendMail(EmailServer mailEntrySMTPServer, EmailMessage message, CancellationToken token)
		{
			// Each check throws a plain Exception, which Poll catches and reports as a failed
			// send. At least one To address must be non-empty.
			if (string.IsNullOrEmpty(message?.From?.Address))
			{
				throw new Exception("From not set");
			}
			if (message.To == null || message.To.All(m => string.IsNullOrEmpty(m.Address)))
			{
				throw new Exception("To not set");
			}
			if (string.IsNullOrEmpty(message.Subject))
			{
				throw new Exception("Subject not set");
			}
			if (string.IsNullOrEmpty(message.HtmlBody))
			{
				throw new Exception("HtmlBody not set");
			}
			// Built only for the debug log. For example, sender a@x (A) and one recipient b@y (B)
			// give "From: a@x (A) To: [b@y(B)] ".
			string addresses = "From: " + message.From.Address + " (" + message.From.DisplayName + ") To: ";
			foreach (EmailAddress to in message.To)
			{
				addresses = addresses + "[" + to.Address + "(" + to.DisplayName + ")] ";
			}
			Log.WriteLine(LogLevel.Debug, "Sending mail to smtp server " + mailEntrySMTPServer.Server + ": " + addresses, null);
			MailMessage mailMessage = new MailMessage
			{
				From = new MailAddress(message.From.Address, message.From.DisplayName),
				Subject = message.Subject,
				IsBodyHtml = true
			};
			foreach (EmailAddress toAddress in message.To)
			{
				mailMessage.To.Add(new MailAddress(toAddress.Address, toAddress.DisplayName));
			}
			foreach (EmailAddress ccAddress in message.Cc)
			{
				mailMessage.CC.Add(new MailAddress(ccAddress.Address, ccAddress.DisplayName));
			}
			foreach (EmailAddress bccAddress in message.Bcc)
			{
				mailMessage.Bcc.Add(new MailAddress(bccAddress.Address, bccAddress.DisplayName));
			}
			// The decoded attachment and resource streams back the message content until
			// SendMailAsync completes, so they are collected and closed afterwards.
			var openStreams = new List<System.IO.Stream>();
			// A null attachment list counts as none. Data is base64-decoded, and invalid base64
			// throws, so the mail is reported as failed.
			foreach (var attachment in message.Attachments ?? new List<EmailResource>())
			{
				var stream = new System.IO.MemoryStream(Convert.FromBase64String(attachment.Data));
				// The attachment's Id is used as its name.
				mailMessage.Attachments.Add(new Attachment(stream, attachment.Id, attachment.ContentType));
				openStreams.Add(stream);
			}
			// The body goes out as an HTML alternate view. Each resource is linked by its Id as
			// ContentId, so the HTML can refer to it with a cid: reference.
			AlternateView htmlView = AlternateView.CreateAlternateViewFromString(message.HtmlBody, null, "text/html");
			foreach (var resource in message.Resources)
			{
				var resourceStream = new System.IO.MemoryStream(Convert.FromBase64String(resource.Data));
				LinkedResource linkedResource = new LinkedResource(resourceStream, resource.ContentType)
				{
					ContentId = resource.Id
				};
				htmlView.LinkedResources.Add(linkedResource);
				openStreams.Add(resourceStream);
			}
			mailMessage.AlternateViews.Add(htmlView);
			using (mailMessage)
			using (SmtpClient smtpServer = new SmtpClient
			{
				Port = mailEntrySMTPServer.Port,
				EnableSsl = mailEntrySMTPServer.EnableSsl,
				DeliveryMethod = SmtpDeliveryMethod.Network,
				UseDefaultCredentials = false,
				Host = mailEntrySMTPServer.Server,
				Credentials = !string.IsNullOrEmpty(mailEntrySMTPServer.Username) ? new NetworkCredential(mailEntrySMTPServer.Username, mailEntrySMTPServer.Password) : null
			})
			{
				await smtpServer.SendMailAsync(mailMessage, token).ConfigureAwait(false);
			}
			// Errors from closing the streams are ignored so they do not turn a delivered mail
			// into a failure.
			foreach (var item in openStreams)
			{
				try
				{
					item.Close();
				}
				catch { }
			}
			Log.WriteLine(LogLevel.Info, "Mail Send", null);
		}

		public void Start()
		{
			// Takes the same startup path as the service manager, with no arguments.
			OnStart(new string[0]);
		}

		protected override void OnStop()
		{
		}

		private static async Task<bool> TryUpdate()
		{
			try
			{
				Log.WriteLine(LogLevel.Debug, "Checking for updates", null);
				var updater = new LORROLIOUpdate();
				// Blocks on the list of updates, then installs the one with the highest Version.
				// Returns true only when an install was started; it returns false when there are
				// no updates or when any error occurs, after logging the error.
				var updates = updater.AvailableUpdates().Result;
				var latestUpdate = updates?.OrderByDescending(u => u.Version).FirstOrDefault();
				if (latestUpdate != null)
				{
					Log.WriteLine(LogLevel.Debug, "Update found: " + latestUpdate.Version + ", Installing", null);
					await latestUpdate.StartUpdate().ConfigureAwait(false);
					return true;
				}
			}
			catch (Exception error)
			{
				Log.WriteLine(LogLevel.Warn, "Update failed: " + error.Message, error);
			}
			return false;
		}
	}

	/// <summary>
	/// Installs the service under the ServiceName that the service class sets, running as
	/// LocalSystem with delayed automatic start.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		public ProjectInstaller()
		{
			this.InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			// The container is disposed only on an explicit Dispose, and only when it exists.
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
			// serviceProcessInstaller1
			this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			// serviceInstaller1
			this.serviceInstaller1.DelayedAutoStart = true;
			this.serviceInstaller1.Description = "LORROLIO Mail Relay";
			this.serviceInstaller1.ServiceName = "DorveRix";
			this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			// ProjectInstaller
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
			this.serviceProcessInstaller1,
			this.serviceInstaller1});

		}

		System.ComponentModel.IContainer components;
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
		private System.ServiceProcess.ServiceInstaller serviceInstaller1;
	}
}
