// Stands in for Serilog.Sinks.Email 2.x (EmailConnectionInfo and WriteTo.Email): Serilog's own batching collects the events and
// each batch goes out as one mail through MailKit. A failed send is reported to Serilog's SelfLog and dropped.
// This machine reaches no outside mail server: mail goes to the SMTP server named by STUB_SMTP_SERVER (host:port), or nowhere.
using System.Net;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Formatting.Display;
using Serilog.Sinks.Email;

namespace Serilog.Sinks.Email
{
    public class EmailConnectionInfo
    {
        public string EmailSubject { get; set; }
        public string FromEmail { get; set; }
        public string ToEmail { get; set; }
        public string MailServer { get; set; }
        public int Port { get; set; } = 25;
        public bool EnableSsl { get; set; }
        public SecureSocketOptions SecureSocketOption { get; set; }
        public ICredentialsByHost NetworkCredentials { get; set; }
    }

    internal class EmailSink(EmailConnectionInfo info, MessageTemplateTextFormatter formatter) : IBatchedLogEventSink
    {
        public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
        {
            var server = Environment.GetEnvironmentVariable("STUB_SMTP_SERVER")?.Split(':');
            var text = new StringWriter();
            foreach (var logEvent in batch)
                formatter.Format(logEvent, text);
            if (server == null)
            {
                SelfLog.WriteLine("Email sink: no STUB_SMTP_SERVER, not mailed:\n{0}", text);
                return;
            }
            try
            {

                var message = new MimeMessage { Subject = info.EmailSubject, Body = new TextPart("plain") { Text = text.ToString() } };
                message.From.Add(MailboxAddress.Parse(info.FromEmail));
                foreach (var to in info.ToEmail.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    message.To.Add(MailboxAddress.Parse(to));

                using var client = new SmtpClient { Timeout = 10000 };
                // Always connects without TLS, whatever EnableSsl or SecureSocketOption say, where
                // the library's sink applies them; the port comes from STUB_SMTP_SERVER and falls
                // back to Port.
                await client.ConnectAsync(server[0], server.Length > 1 ? int.Parse(server[1]) : info.Port, SecureSocketOptions.None);
                // Credentials are still looked up for MailServer and Port, although the mail goes
                // to the STUB_SMTP_SERVER host.
                if (info.NetworkCredentials?.GetCredential(info.MailServer, info.Port, "smtp") is NetworkCredential credential)
                    await client.AuthenticateAsync(credential);
                await client.SendAsync(message);
                await client.DisconnectAsync(true);
            }
            catch (Exception ex)
            {
                SelfLog.WriteLine("Email sink: sending a batch of {0} events failed: {1}", batch.Count, ex);
            }
        }
    }
}

namespace Serilog
{
    public static class LoggerConfigurationEmailExtensions
    {
        public static LoggerConfiguration Email(this LoggerSinkConfiguration sinkConfiguration, EmailConnectionInfo connectionInfo,
            string outputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}",
            LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose, int batchPostingLimit = 100, TimeSpan? period = null)
        {
            var sink = new EmailSink(connectionInfo, new MessageTemplateTextFormatter(outputTemplate));
            var batching = new BatchingOptions { BatchSizeLimit = batchPostingLimit, BufferingTimeLimit = period ?? TimeSpan.FromSeconds(30) };
            return sinkConfiguration.Sink(sink, batching, restrictedToMinimumLevel);
        }
    }
}
