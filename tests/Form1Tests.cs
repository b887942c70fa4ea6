using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VelnoVo.Tests
{
    // Starts the stand-in servers of stubs/server with an account of the tests' own.
    public class StandInServer : IDisposable
    {
        public const string User = "tester@mail.example";
        public const string Password = "right-password";
        public readonly string MailFolder = Path.Combine(Path.GetTempPath(), "velnovo-mail-" + Guid.NewGuid().ToString("N"));
        readonly Process server;

        public StandInServer()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            Environment.CurrentDirectory = root;
            Environment.SetEnvironmentVariable("BROWSER", "curl -skL -o /dev/null");
            string program = Path.GetFullPath(Path.Combine(root, "../../../../stubs/server/bin/Debug/net10.0/MailServer.dll"));
            server = Process.Start(new ProcessStartInfo("dotnet", "\"" + program + "\" " + User + " " + Password + " \"" + MailFolder + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            if (server.StandardOutput.ReadLine() != "ready")
            {
                throw new InvalidOperationException("The stand-in servers did not start.");
            }
        }

        // A token from the sign-in stand-in, as a browser and the token endpoint would get it.
        public string IssueToken()
        {
            string endpoint = "https://login.microsoftonline.com/tests/oauth2/v2.0/";
            HttpWebRequest authorize = (HttpWebRequest)WebRequest.Create(endpoint + "authorize?redirect_uri=http://localhost/&state=s&scope=x");
            authorize.AllowAutoRedirect = false;
            authorize.ServerCertificateValidationCallback = delegate { return true; };
            string code;
            using (WebResponse response = authorize.GetResponse())
            {
                code = Regex.Match(response.Headers["Location"], "code=(\\w+)").Groups[1].Value;
            }
            HttpWebRequest swap = (HttpWebRequest)WebRequest.Create(endpoint + "token");
            swap.ServerCertificateValidationCallback = delegate { return true; };
            swap.Method = "POST";
            swap.ContentType = "application/x-www-form-urlencoded";
            using (StreamWriter body = new StreamWriter(swap.GetRequestStream()))
            {
                body.Write("grant_type=authorization_code&code=" + code);
            }
            using (StreamReader response = new StreamReader(swap.GetResponse().GetResponseStream()))
            {
                return (string)JObject.Parse(response.ReadToEnd())["access_token"];
            }
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    public class Form1Tests : IClassFixture<StandInServer>
    {
        readonly StandInServer server;

        public Form1Tests(StandInServer server)
        {
            this.server = server;
        }

        static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        // Fills the window as a user would, clicks the button and returns what the results box shows.
        string Run(string button, string password, string token, bool debug)
        {
            using (Form1 form = new Form1())
            {
                form.Show();
                Find<TextBox>(form, "user").Text = StandInServer.User;
                Find<TextBox>(form, "pass").Text = password;
                Find<TextBox>(form, "Token").Text = token;
                Find<CheckBox>(form, "Debug").Checked = debug;
                Find<Button>(form, button).PerformClick();
                Assert.True(Find<ProgressBar>(form, "progressBar1").Value > 0);
                return Find<TextBox>(form, "results").Text;
            }
        }

        static int Count(string text, string part)
        {
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        [Fact]
        public void BeginTestLogsInWithPasswordAndToken()
        {
            string results = Run("button1", StandInServer.Password, server.IssueToken(), true);
            Assert.Equal(2, Count(results, "OK LOGIN completed"));
            Assert.Contains("Token worked.", results);
            Assert.Contains("OK NOOP completed", results);
            // Form1 reports the Imap refusal, then both again with the Smtp one.
            Assert.Equal(3, Count(results, "licence key is not valid"));
        }

        [Fact]
        public void BeginTestWithWrongPasswordShowsNoLoginAndNoDetail()
        {
            string results = Run("button1", "wrong-password", "Token", false);
            // "success!!" stands once for each of the two connections and never for a login.
            Assert.Equal(2, Count(results, "success!!"));
            Assert.DoesNotContain("LOGIN", results);
            Assert.DoesNotContain("Testing Token", results);
        }

        [Fact]
        public void BeginTestWithUnknownTokenShowsTheRefusal()
        {
            string results = Run("button1", StandInServer.Password, "never-issued", true);
            Assert.Contains("Error Token didn't work.", results);
            Assert.Contains("NO [AUTHENTICATIONFAILED] AUTHENTICATE failed", results);
        }

        [Fact]
        public void OnlySendSendsWithTokenAndFreshToken()
        {
            File.Delete("office365.json");
            int before = Directory.GetFiles(server.MailFolder).Length;
            string token = server.IssueToken();
            string results = Run("Send", StandInServer.Password, token, true);
            Assert.Equal(2, Count(results, "Token worked."));
            JObject json = JObject.Parse(File.ReadAllText("office365.json"));
            Assert.Equal("Bearer", (string)json["token_type"]);
            Assert.NotEqual(token, (string)json["access_token"]);
            string[] mails = Directory.GetFiles(server.MailFolder);
            Assert.Equal(before + 2, mails.Length);
            foreach (string mail in mails)
            {
                string text = File.ReadAllText(mail);
                Assert.Contains("From: MY_NAME <" + StandInServer.User + ">", text);
                Assert.Contains("To: RoboTest <recipient@mail.example>", text);
                Assert.Contains("Subject: This is a test", text);
            }
        }

        [Fact]
        public void OnlySendWithUnknownTokenFailsThenSendsWithFreshToken()
        {
            int before = Directory.GetFiles(server.MailFolder).Length;
            string results = Run("Send", StandInServer.Password, "never-issued", true);
            Assert.Contains("Error Token didn't work.", results);
            Assert.Contains("5.7.3 Authentication unsuccessful", results);
            Assert.Equal(1, Count(results, "Token worked."));
            Assert.Equal(before + 1, Directory.GetFiles(server.MailFolder).Length);
        }
    }
}
