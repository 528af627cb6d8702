// Stand-in for the mail queue web service. Each <Id>.xml file in its folder is one queued
// EmailMessage: POST /EmailQueue hands out the oldest and moves it into sending/, POST /MailSend
// moves it on into sent/ or failed/.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace EmailQueue
{
    public class QueueServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly object takeLock = new object();
        private readonly string folder;
        private readonly string login;
        private readonly string password;

        public QueueServer(string url, string folder, string login, string password)
        {
            listener.Prefixes.Add(url);
            this.folder = folder;
            this.login = login;
            this.password = password;
            foreach (string state in new[] { "sending", "sent", "failed" })
            {
                Directory.CreateDirectory(Path.Combine(folder, state));
            }
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    _ = Task.Run(() => Serve(context));
                }
            });
        }

        public void Stop()
        {
            listener.Close();
        }

        private async Task Serve(HttpListenerContext context)
        {
            string answer = "";
            try
            {
                NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
                string path = context.Request.Url.AbsolutePath;
                if (form["login"] != login || form["password"] != password)
                {
                    context.Response.StatusCode = 401;
                    answer = "Wrong login or password";
                }
                else if (path.EndsWith("/EmailQueue"))
                {
                    answer = await Take(DateTime.UtcNow.AddSeconds(20));
                }
                else if (path.EndsWith("/MailSend"))
                {
                    string state = form["success"] == "true" ? "sent" : "failed";
                    string name = form["mailId"] + ".xml";
                    File.Move(Path.Combine(folder, "sending", name), Path.Combine(folder, state, name));
                    Console.WriteLine("Mail " + form["mailId"] + " " + state);
                    answer = "OK";
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
            }
            catch (Exception error)
            {
                context.Response.StatusCode = 500;
                answer = error.Message;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private async Task<string> Take(DateTime until)
        {
            while (DateTime.UtcNow < until && listener.IsListening)
            {
                lock (takeLock)
                {
                    FileInfo oldest = new DirectoryInfo(folder).GetFiles("*.xml").OrderBy(file => file.LastWriteTimeUtc).FirstOrDefault();
                    if (oldest != null)
                    {
                        string text = File.ReadAllText(oldest.FullName);
                        oldest.MoveTo(Path.Combine(folder, "sending", oldest.Name));
                        return text;
                    }
                }
                await Task.Delay(200);
            }
            return "";
        }

        public static void Main(string[] args)
        {
            string[] settings = args.Concat(new[] { "http://localhost:5080/", "queue", "relay", "relay" }.Skip(args.Length)).ToArray();
            new QueueServer(settings[0], settings[1], settings[2], settings[3]).Start();
            Console.WriteLine("Serving " + settings[1] + " at " + settings[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
