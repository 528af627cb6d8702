using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace DalviLio.Tests
{
	/// <summary>
	/// Takes mail over SMTP on a free port of this machine and keeps what the client said for each
	/// message, envelope and data. netDumbster can't be used here: under Mono it drops every
	/// message that has an attachment.
	/// </summary>
	public class SmtpSink : IDisposable
	{
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		public readonly ConcurrentQueue<string> Mails = new ConcurrentQueue<string>();

		public SmtpSink()
		{
			listener.Start();
			Task.Run(async () =>
			{
				while (true)
				{
					TcpClient client = await listener.AcceptTcpClientAsync();
					_ = Task.Run(() => Serve(client));
				}
			});
		}

		public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

		private void Serve(TcpClient client)
		{
			using (client)
			{
				StreamReader reader = new StreamReader(client.GetStream());
				StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
				StringBuilder mail = new StringBuilder();
				bool data = false;
				writer.WriteLine("220 localhost");
				for (string line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
				{
					mail.AppendLine(line);
					if (!data || line == ".")
					{
						if (data)
						{
							Mails.Enqueue(mail.ToString());
							mail.Clear();
						}
						data = line.StartsWith("DATA");
						writer.WriteLine(data ? "354 Send the mail" : "250 OK");
					}
				}
				writer.WriteLine("221 Bye");
			}
		}

		public void Dispose()
		{
			listener.Stop();
		}
	}
}
