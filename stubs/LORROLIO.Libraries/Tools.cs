// Stand-in for the maker's LORROLIO.Libraries: helpers.
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace LORROLIO.Libraries
{
    public static class Tools
    {
        public static string AddSlash(string address)
        {
            return address.TrimEnd('/') + "/";
        }

        public static async Task SendMailAsync(this SmtpClient client, MailMessage message, CancellationToken token)
        {
            using (token.Register(client.SendAsyncCancel))
            {
                await client.SendMailAsync(message).ConfigureAwait(false);
            }
        }
    }
}
