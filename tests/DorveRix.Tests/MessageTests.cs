/*
 * Checks that EmailMessage.Load turns each To, Cc, Bcc, Resource and Attachment element into an
 * entry of the matching list, keeping repeated To elements in order, and that XML without an Id
 * attribute gives Id -1.
 */
using Xunit;

namespace DalviLio.Tests
{
	public class MessageTests
	{
		[Fact]
		public void LoadReadsRecipientsResourcesAndAttachments()
		{
			EmailMessage message = EmailMessage.Load(
				"<EmailMessage Subject=\"Hello\"><From Address=\"a@example.com\" /><To Address=\"b@example.com\" /><To Address=\"c@example.com\" />" +
				"<Cc Address=\"d@example.com\" /><Bcc Address=\"e@example.com\" /><Resource Id=\"logo\" ContentType=\"image/png\"><Data>AAE=</Data></Resource>" +
				"<Attachment Id=\"a.txt\" ContentType=\"text/plain\"><Data>aGk=</Data></Attachment></EmailMessage>");
			Assert.Equal(-1, message.Id);
			Assert.Equal("Hello", message.Subject);
			Assert.Equal(new[] { "b@example.com", "c@example.com" }, message.To.ConvertAll(m => m.Address));
			Assert.Equal("d@example.com", Assert.Single(message.Cc).Address);
			Assert.Equal("e@example.com", Assert.Single(message.Bcc).Address);
			Assert.Equal("logo", Assert.Single(message.Resources).Id);
			// Data is compared with the base64 text as written in the XML, so Load keeps that text
			// undecoded.
			Assert.Equal("aGk=", Assert.Single(message.Attachments).Data);
		}
	}
}
