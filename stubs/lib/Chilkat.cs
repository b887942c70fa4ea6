// Stand-in for the Chilkat mail library, which NuGet does not serve here.
// It holds only the members that Form1 calls: Imap speaks IMAP itself, MailMan and Email
// hand on to MailKit and MimeKit, JsonObject to Newtonsoft.Json, OAuth2 runs the
// authorization code flow through the user's browser.
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Chilkat
{
    public class Imap : IDisposable
    {
        public int Port { get; set; }
        public bool Ssl { get; set; }
        public bool AutoFix { get; set; }
        public string AuthMethod { get; set; }
        public string LastErrorText { get; private set; }

        TcpClient client;
        Stream stream;
        StreamReader reader;
        int tag = 0;

        public Imap()
        {
            Port = 143;
            AuthMethod = "LOGIN";
            LastErrorText = "";
        }

        public bool Connect(string host)
        {
            StringBuilder log = new StringBuilder("Connect " + host + ":" + Port + "\r\n");
            try
            {
                client = new TcpClient(host, Port);
                stream = client.GetStream();
                if (Ssl || (AutoFix && Port == 993))
                {
                    SslStream ssl = new SslStream(stream, false, delegate { return true; });
                    ssl.AuthenticateAsClient(host);
                    stream = ssl;
                }
                reader = new StreamReader(stream, Encoding.UTF8);
                string greeting = ReadLine();
                log.Append("< ").Append(greeting).Append("\r\n");
                LastErrorText = log.ToString();
                return greeting.StartsWith("* OK");
            }
            catch (Exception ex)
            {
                LastErrorText = log + ex.Message;
                return false;
            }
        }

        public bool Login(string user, string secret)
        {
            string reply;
            if (AuthMethod == "XOAUTH2")
            {
                string sasl = "user=" + user + "\u0001auth=Bearer " + secret + "\u0001\u0001";
                return Command("AUTHENTICATE XOAUTH2 " + Convert.ToBase64String(Encoding.UTF8.GetBytes(sasl)), "AUTHENTICATE XOAUTH2 ****", out reply);
            }
            return Command("LOGIN " + Quote(user) + " " + Quote(secret), "LOGIN " + Quote(user) + " ****", out reply);
        }

        /// <summary>Sends one command and returns all that the server answered to it.</summary>
        public string SendRawCommand(string command)
        {
            string reply;
            Command(command, command, out reply);
            return reply;
        }

        public bool Disconnect()
        {
            string reply;
            bool success = Command("LOGOUT", "LOGOUT", out reply);
            Dispose();
            return success;
        }

        public void Dispose()
        {
            if (client != null)
            {
                client.Close();
            }
            client = null;
            stream = null;
        }

        static string Quote(string text)
        {
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        string ReadLine()
        {
            string line = reader.ReadLine();
            if (line == null)
            {
                throw new IOException("The server closed the connection.");
            }
            return line;
        }

        // Sends a command and reads the server's lines up to its tagged answer; true when that answer is OK.
        bool Command(string command, string shown, out string reply)
        {
            string tagged = "a" + (++tag) + " ";
            StringBuilder log = new StringBuilder("> " + tagged + shown + "\r\n");
            StringBuilder lines = new StringBuilder();
            reply = "";
            try
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Not connected to an IMAP server.");
                }
                byte[] data = Encoding.UTF8.GetBytes(tagged + command + "\r\n");
                stream.Write(data, 0, data.Length);
                string line;
                do
                {
                    line = ReadLine();
                    lines.Append(line).Append("\r\n");
                    log.Append("< ").Append(line).Append("\r\n");
                }
                while (!line.StartsWith(tagged));
                reply = lines.ToString();
                LastErrorText = log.ToString();
                return line.Substring(tagged.Length).StartsWith("OK");
            }
            catch (Exception ex)
            {
                LastErrorText = log + ex.Message;
                return false;
            }
        }
    }

    public class Email
    {
        internal MimeMessage Message = new MimeMessage();

        public string Subject
        {
            get { return Message.Subject; }
            set { Message.Subject = value; }
        }

        public string Body
        {
            get { return Message.TextBody; }
            set { Message.Body = new TextPart("plain") { Text = value }; }
        }

        public string From
        {
            get { return Message.From.ToString(); }
            set
            {
                Message.From.Clear();
                Message.From.Add(MailboxAddress.Parse(value));
            }
        }

        public bool AddTo(string friendlyName, string emailAddress)
        {
            Message.To.Add(new MailboxAddress(friendlyName, emailAddress));
            return true;
        }
    }

    public class MailMan
    {
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public bool StartTLS { get; set; }
        public bool VerboseLogging { get; set; }
        public string SmtpUsername { get; set; }
        public string OAuth2AccessToken { get; set; }
        public string LastErrorText { get; private set; }

        SmtpClient client = new SmtpClient();

        public MailMan()
        {
            SmtpPort = 25;
            LastErrorText = "";
            client.ServerCertificateValidationCallback = delegate { return true; };
        }

        public bool OpenSmtpConnection()
        {
            try
            {
                LastErrorText = "";
                client.Connect(SmtpHost, SmtpPort, StartTLS ? SecureSocketOptions.StartTls : SecureSocketOptions.Auto);
                client.Authenticate(new SaslMechanismOAuth2(SmtpUsername, OAuth2AccessToken));
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                client.Disconnect(true);
                return false;
            }
        }

        /// <summary>Sends the email, first opening the connection when none is open.</summary>
        public bool SendEmail(Email email)
        {
            if (!client.IsConnected && !OpenSmtpConnection())
            {
                return false;
            }
            try
            {
                client.Send(email.Message);
                LastErrorText = "";
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
        }

        public bool CloseSmtpConnection()
        {
            client.Disconnect(true);
            return true;
        }
    }

    public class JsonObject
    {
        JToken json = new JObject();

        public bool EmitCompact { get; set; }

        public JsonObject()
        {
            EmitCompact = true;
        }

        public bool Load(string text)
        {
            try
            {
                json = JObject.Parse(text);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool LoadFile(string path)
        {
            return File.Exists(path) && Load(File.ReadAllText(path));
        }

        public string Emit()
        {
            return json.ToString(EmitCompact ? Formatting.None : Formatting.Indented);
        }
    }

    public class FileAccess
    {
        public bool WriteEntireTextFile(string path, string text, string charset, bool includePreamble)
        {
            Encoding encoding = Encoding.GetEncoding(charset);
            byte[] preamble = includePreamble ? encoding.GetPreamble() : new byte[0];
            byte[] data = encoding.GetBytes(text);
            using (FileStream file = File.Create(path))
            {
                file.Write(preamble, 0, preamble.Length);
                file.Write(data, 0, data.Length);
            }
            return true;
        }
    }

    public class OAuth2
    {
        public int ListenPort { get; set; }
        public string AuthorizationEndpoint { get; set; }
        public string TokenEndpoint { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public bool CodeChallenge { get; set; }
        public string Scope { get; set; }
        public string AccessToken { get; private set; }
        public string AccessTokenResponse { get; private set; }
        public string LastErrorText { get; private set; }
        public bool LastMethodSuccess { get; private set; }

        /// <summary>0 idle, 1 waiting for the redirect, 2 swapping the code, 3 done, 4 the redirect brought an error, 5 the swap failed.</summary>
        public int AuthFlowState { get; private set; }

        HttpListener listener;

        public OAuth2()
        {
            LastErrorText = "";
        }

        /// <summary>Listens for the redirect, opens the browser at the authorization address and returns that address.</summary>
        public string StartAuth()
        {
            string redirect = "http://localhost:" + ListenPort + "/";
            string state = Guid.NewGuid().ToString("N");
            string url = AuthorizationEndpoint + "?response_type=code&client_id=" + Uri.EscapeDataString(ClientId)
                + "&redirect_uri=" + Uri.EscapeDataString(redirect) + "&scope=" + Uri.EscapeDataString(Scope)
                + "&state=" + state;
            try
            {
                listener = new HttpListener();
                listener.Prefixes.Add(redirect);
                listener.Start();
                AuthFlowState = 1;
                new Thread(delegate () { Wait(redirect, state); }) { IsBackground = true }.Start();
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false });
                }
                else
                {
                    Process.Start(url);
                }
                LastMethodSuccess = true;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                LastMethodSuccess = false;
            }
            return url;
        }

        void Wait(string redirect, string state)
        {
            NameValueCollection query;
            try
            {
                HttpListenerContext context = listener.GetContext();
                query = context.Request.QueryString;
                byte[] page = Encoding.UTF8.GetBytes("<html><body>You may close this window.</body></html>");
                context.Response.ContentType = "text/html";
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
                listener.Close();
            }
            catch (Exception ex)
            {
                Finish(5, ex.Message);
                return;
            }
            if (query["error"] != null || query["state"] != state)
            {
                Finish(4, "Authorization failed: " + (query["error"] ?? "state mismatch") + " " + query["error_description"]);
                return;
            }
            AuthFlowState = 2;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(TokenEndpoint);
                request.ServerCertificateValidationCallback = delegate { return true; };
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                byte[] form = Encoding.ASCII.GetBytes("grant_type=authorization_code&code=" + Uri.EscapeDataString(query["code"] ?? "")
                    + "&redirect_uri=" + Uri.EscapeDataString(redirect) + "&client_id=" + Uri.EscapeDataString(ClientId)
                    + "&client_secret=" + Uri.EscapeDataString(ClientSecret));
                using (Stream body = request.GetRequestStream())
                {
                    body.Write(form, 0, form.Length);
                }
                using (WebResponse response = request.GetResponse())
                using (StreamReader text = new StreamReader(response.GetResponseStream()))
                {
                    AccessTokenResponse = text.ReadToEnd();
                }
                AccessToken = (string)JObject.Parse(AccessTokenResponse)["access_token"];
                AuthFlowState = 3;
            }
            catch (WebException ex)
            {
                string reason = ex.Message;
                if (ex.Response != null)
                {
                    reason += " " + new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                }
                Finish(5, reason);
            }
            catch (Exception ex)
            {
                Finish(5, ex.Message);
            }
        }

        void Finish(int flowState, string reason)
        {
            if (AuthFlowState < 3)
            {
                LastErrorText = reason;
                AuthFlowState = flowState;
            }
        }

        public void Cancel()
        {
            Finish(5, "Cancelled: no redirect came back in time.");
            if (listener != null)
            {
                listener.Close();
            }
        }

        public void SleepMs(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }
}
