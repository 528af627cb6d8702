/*
 * Runs the relay end to end: the fixture starts an SMTP sink, QueueServers on ports 5181 and 5182
 * over folders queue0 and queue1, and one DorveRix whose settings name the first. A test drops a
 * message file into the current queue folder, then waits until the server files it under sent or
 * failed, or until the sink receives it.
 */
using EmailQueue;
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Xunit;

namespace DalviLio.Tests
{
	/// <summary>
	/// An SMTP server, two queue stand-ins and one DorveRix polling the first of them.
	/// </summary>
	public class RelayFixture : IDisposable
	{
		public readonly SmtpSink Smtp = new SmtpSink();
		public readonly QueueServer[] Servers = new QueueServer[2];
		public string Queue;

		public RelayFixture()
		{
			for (int i = 0; i < Servers.Length; i++)
			{
				string folder = Path.Combine(ServiceTests.Folder, "queue" + i);
				// Folders left by an earlier run are deleted so that no old message is relayed
				// again; the QueueServer constructor then recreates the folder with its sending,
				// sent and failed subfolders.
				if (Directory.Exists(folder))
				{
					Directory.Delete(folder, true);
				}
				Servers[i] = new QueueServer("http://localhost:" + (5181 + i) + "/", folder, "relay", "secret");
				Servers[i].Start();
			}
			// Settings must name queue 0 before the service starts, because Start reads them.
			UseQueue(0);
			new DorveRix().Start();
		}

		public void UseQueue(int index)
		{
			Queue = Path.Combine(ServiceTests.Folder, "queue" + index);
			// Username relay and PasswordHash secret match the credentials both QueueServers were
			// built with; any other pair gets a 401.
			ServiceTests.WriteSettings("{ \"EmailService\": { \"Server\": \"http://localhost:" + (5181 + index) + "\", \"Username\": \"relay\", \"PasswordHash\": \"secret\" } }");
		}

		public EmailMessage Message(int id, string subject, string to)
		{
			EmailMessage message = new EmailMessage(id)
			{
				From = new EmailAddress("queue@example.com", "Queue"),
				Subject = subject,
				HtmlBody = "<p>Hello</p>",
				EmailServer = new EmailServer { Server = "localhost", Port = Smtp.Port }
			};
			message.To.Add(new EmailAddress(to, "To"));
			return message;
		}

		public string Enqueue(EmailMessage message)
		{
			// The file is written outside the queue and then moved in, so the polling server,
			// which takes any *.xml there, never reads a half-written file.
			string file = Path.Combine(ServiceTests.Folder, message.Id + ".xml");
			using (StreamWriter writer = new StreamWriter(file))
			{
				new XmlSerializer(typeof(EmailMessage)).Serialize(writer, message);
			}
			File.Move(file, Path.Combine(Queue, message.Id + ".xml"));
			return message.Id + ".xml";
		}

		public static void WaitFor(Func<bool> condition)
		{
			// Polls up to 300 times at 100 ms, 30 seconds in all, and returns quietly on timeout;
			// callers assert the condition afterward.
			for (int i = 0; i < 300 && !condition(); i++)
			{
				Thread.Sleep(100);
			}
		}

		public static int QueueConnections()
		{
			// Counts only the client ends: the servers' own ends have 5181 or 5182 as their local
			// port, not their remote one.
			return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.State == TcpState.Established && (c.RemoteEndPoint.Port == 5181 || c.RemoteEndPoint.Port == 5182));
		}

		public void Dispose()
		{
			Smtp.Dispose();
			foreach (QueueServer server in Servers)
			{
				server.Stop();
			}
		}
	}

	/// <summary>
	/// One fixture, and so one service and one SMTP sink, serves all tests here; distinct ids and
	/// subjects or recipients keep their mails apart.
	/// </summary>
	[Collection("Settings")]
	public class RelayTests : IClassFixture<RelayFixture>
	{
		private readonly RelayFixture fixture;

		public RelayTests(RelayFixture fixture)
		{
			this.fixture = fixture;
		}

		[Fact]
		public void QueuedMessageIsSentOnceAndFiledAsSent()
		{
			string attachment = Path.Combine(ServiceTests.Folder, "attachment.txt");
			File.WriteAllText(attachment, "Attached text");
			EmailMessage message = fixture.Message(1, "Relayed", "to1@example.com");
			message.To.Add(new EmailAddress("to2@example.com", "To 2"));
			message.Cc.Add(new EmailAddress("cc@example.com", "Cc"));
			message.Bcc.Add(new EmailAddress("bcc@example.com", "Bcc"));
			message.HtmlBody = "<p>Logo <img src=\"cid:logo\"></p>";
			message.Resources.Add(new EmailResource("logo", "image/png", new byte[] { 137, 80, 78, 71 }));
			message.Attachments.Add(new EmailResource("attachment.txt", "text/plain", attachment));
			string name = fixture.Enqueue(message);

			RelayFixture.WaitFor(() => File.Exists(Path.Combine(fixture.Queue, "sent", name)));
			Assert.True(File.Exists(Path.Combine(fixture.Queue, "sent", name)));
			string mail = Assert.Single(fixture.Smtp.Mails, m => m.Contains("Subject: Relayed"));
			foreach (string recipient in new[] { "to1", "to2", "cc", "bcc" })
			{
				Assert.Contains("RCPT TO:<" + recipient + "@example.com>", mail);
			}
			Assert.Contains("To: \"To\" <to1@example.com>, \"To 2\" <to2@example.com>", mail);
			Assert.Contains("Cc: \"Cc\" <cc@example.com>", mail);
			// The attachment was given by path, so its content must come from the file written
			// above.
			Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("Attached text")), mail);
			// The queue and report connections are closed once answered; only the next poll's stays open.
			Thread.Sleep(1000);
			Assert.InRange(RelayFixture.QueueConnections(), 0, 1);
		}

		[Fact]
		public void MessageWithoutSubjectIsFiledAsFailedAndNotSent()
		{
			string name = fixture.Enqueue(fixture.Message(2, null, "nosubject@example.com"));

			RelayFixture.WaitFor(() => File.Exists(Path.Combine(fixture.Queue, "failed", name)));
			Assert.True(File.Exists(Path.Combine(fixture.Queue, "failed", name)));
			Assert.DoesNotContain(fixture.Smtp.Mails, m => m.Contains("nosubject@example.com"));
		}

		[Fact]
		public void ChangedSettingsMakeItPollTheQueueTheyName()
		{
			// Settings switch to queue 1 before enqueueing, so only a service that reloaded them
			// finds the message; a request still waiting at queue 0 is held at most 20 seconds,
			// within WaitFor's 30.
			fixture.UseQueue(1);
			fixture.Enqueue(fixture.Message(3, "Reloaded", "reload@example.com"));

			RelayFixture.WaitFor(() => fixture.Smtp.Mails.Any(m => m.Contains("Subject: Reloaded")));
			Assert.Contains(fixture.Smtp.Mails, m => m.Contains("Subject: Reloaded"));
		}
	}
}
