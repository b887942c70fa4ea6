// Stand-in for the servers that Form1 talks to, for this machine only (/etc/hosts points
// outlook.office365.com, smtp.office365.com and login.microsoftonline.com at 127.0.0.1):
// IMAP over TLS on 993, SMTP with STARTTLS on 587, and over https on 443 a sign-in service
// that signs nobody in but hands out codes and tokens. It holds one account and keeps the mail
// it accepts as .eml files in a folder. Run as root (the ports are below 1024):
//   MailServer USER PASSWORD MAILFOLDER
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MailServer
{
    class Program
    {
        static string user, password, folder;
        static X509Certificate2 certificate;
        static readonly Dictionary<string, string> codes = new Dictionary<string, string>();
        static readonly HashSet<string> tokens = new HashSet<string>();

        static void Main(string[] args)
        {
            user = args[0];
            password = args[1];
            folder = Directory.CreateDirectory(args[2]).FullName;
            certificate = MakeCertificate();
            Listen(993, ServeImap);
            Listen(587, ServeSmtp);
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
            WebApplication app = builder.Build();
            app.MapGet("/{tenant}/oauth2/v2.0/authorize", (Func<HttpRequest, IResult>)Authorize);
            app.MapPost("/{tenant}/oauth2/v2.0/token", (Func<HttpRequest, IResult>)Token);
            app.Start();
            Console.WriteLine("ready");
            app.WaitForShutdown();
        }

        static X509Certificate2 MakeCertificate()
        {
            CertificateRequest request = new CertificateRequest("CN=outlook.office365.com", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("outlook.office365.com");
            names.AddDnsName("smtp.office365.com");
            names.AddDnsName("login.microsoftonline.com");
            request.CertificateExtensions.Add(names.Build());
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        }

        static string NewSecret()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        }

        static IResult Authorize(HttpRequest request)
        {
            string code = NewSecret();
            lock (codes)
            {
                codes[code] = request.Query["scope"];
            }
            return Results.Redirect(request.Query["redirect_uri"] + "?code=" + code + "&state=" + Uri.EscapeDataString(request.Query["state"].ToString()));
        }

        static IResult Token(HttpRequest request)
        {
            IFormCollection form = request.ReadFormAsync().Result;
            string code = form["code"], scope;
            lock (codes)
            {
                if (form["grant_type"] != "authorization_code" || code == null || !codes.Remove(code, out scope))
                {
                    return Results.Json(new { error = "invalid_grant", error_description = "The code is not valid or was used already." }, statusCode: 400);
                }
            }
            string token = NewSecret();
            lock (tokens)
            {
                tokens.Add(token);
            }
            return Results.Json(new { token_type = "Bearer", scope = scope, expires_in = 3599, access_token = token, refresh_token = NewSecret() });
        }

        // The XOAUTH2 initial response: base64 of "user=USER^Aauth=Bearer TOKEN^A^A".
        static bool CheckXOAuth2(string response)
        {
            string[] parts;
            try
            {
                parts = Encoding.UTF8.GetString(Convert.FromBase64String(response)).Split('\x01');
            }
            catch (FormatException)
            {
                return false;
            }
            lock (tokens)
            {
                return parts.Length > 1 && parts[0] == "user=" + user && parts[1].StartsWith("auth=Bearer ") && tokens.Contains(parts[1].Substring(12));
            }
        }

        static void Listen(int port, Action<TcpClient> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(delegate ()
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try
                        {
                            serve(client);
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine(port + ": " + ex.Message);
                        }
                        client.Close();
                    });
                }
            }) { IsBackground = true }.Start();
        }

        static SslStream Secure(Stream stream)
        {
            SslStream ssl = new SslStream(stream);
            ssl.AuthenticateAsServer(certificate);
            return ssl;
        }

        static void ServeImap(TcpClient client)
        {
            SslStream stream = Secure(client.GetStream());
            StreamReader reader = new StreamReader(stream);
            StreamWriter writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
            writer.WriteLine("* OK IMAP4rev1 stand-in ready");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] parts = line.Split(' ', 3);
                string tag = parts[0], rest = parts.Length > 2 ? parts[2] : "";
                switch (parts.Length > 1 ? parts[1].ToUpperInvariant() : "")
                {
                    case "CAPABILITY":
                        writer.WriteLine("* CAPABILITY IMAP4rev1 AUTH=XOAUTH2 SASL-IR");
                        writer.WriteLine(tag + " OK CAPABILITY completed");
                        break;
                    case "LOGIN":
                        List<string> login = new List<string>();
                        foreach (Match match in Regex.Matches(rest, "\"((?:[^\"\\\\]|\\\\.)*)\"|(\\S+)"))
                        {
                            login.Add(match.Groups[2].Success ? match.Groups[2].Value : Regex.Replace(match.Groups[1].Value, "\\\\(.)", "$1"));
                        }
                        writer.WriteLine(login.Count == 2 && login[0] == user && login[1] == password
                            ? tag + " OK LOGIN completed" : tag + " NO [AUTHENTICATIONFAILED] LOGIN failed");
                        break;
                    case "AUTHENTICATE":
                        string[] sasl = rest.Split(' ');
                        if (sasl[0].ToUpperInvariant() != "XOAUTH2")
                        {
                            writer.WriteLine(tag + " BAD Unsupported authentication mechanism");
                            break;
                        }
                        if (sasl.Length < 2)
                        {
                            writer.WriteLine("+ ");
                        }
                        writer.WriteLine(CheckXOAuth2(sasl.Length > 1 ? sasl[1] : reader.ReadLine())
                            ? tag + " OK AUTHENTICATE completed" : tag + " NO [AUTHENTICATIONFAILED] AUTHENTICATE failed");
                        break;
                    case "NOOP":
                        writer.WriteLine(tag + " OK NOOP completed");
                        break;
                    case "LOGOUT":
                        writer.WriteLine("* BYE stand-in logging out");
                        writer.WriteLine(tag + " OK LOGOUT completed");
                        return;
                    default:
                        writer.WriteLine(tag + " BAD Command unknown");
                        break;
                }
            }
        }

        static void ServeSmtp(TcpClient client)
        {
            Stream stream = client.GetStream();
            StreamReader reader = new StreamReader(stream);
            StreamWriter writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
            bool tls = false, authenticated = false;
            string from = null;
            List<string> to = new List<string>();
            writer.WriteLine("220 stand-in ESMTP ready");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] parts = line.Split(' ', 2);
                string rest = parts.Length > 1 ? parts[1] : "";
                switch (parts[0].ToUpperInvariant())
                {
                    case "EHLO":
                        writer.WriteLine("250-stand-in");
                        writer.WriteLine(tls ? "250 AUTH XOAUTH2" : "250 STARTTLS");
                        break;
                    case "STARTTLS":
                        writer.WriteLine("220 2.0.0 Ready to start TLS");
                        stream = Secure(stream);
                        reader = new StreamReader(stream);
                        writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                        tls = true;
                        break;
                    case "AUTH":
                        string[] sasl = rest.Split(' ');
                        if (!tls || sasl[0].ToUpperInvariant() != "XOAUTH2")
                        {
                            writer.WriteLine("504 5.7.4 Unrecognized authentication type");
                            break;
                        }
                        if (sasl.Length < 2)
                        {
                            writer.WriteLine("334 ");
                        }
                        authenticated = CheckXOAuth2(sasl.Length > 1 ? sasl[1] : reader.ReadLine());
                        writer.WriteLine(authenticated ? "235 2.7.0 Authentication successful" : "535 5.7.3 Authentication unsuccessful");
                        break;
                    case "MAIL":
                        if (!authenticated)
                        {
                            writer.WriteLine("530 5.7.57 Client not authenticated to send mail");
                            break;
                        }
                        from = rest;
                        to.Clear();
                        writer.WriteLine("250 2.1.0 Sender OK");
                        break;
                    case "RCPT":
                        if (from == null)
                        {
                            writer.WriteLine("503 5.5.1 Need MAIL command");
                            break;
                        }
                        to.Add(rest);
                        writer.WriteLine("250 2.1.5 Recipient OK");
                        break;
                    case "DATA":
                        if (to.Count == 0)
                        {
                            writer.WriteLine("503 5.5.1 Need RCPT command");
                            break;
                        }
                        writer.WriteLine("354 Start mail input; end with <CRLF>.<CRLF>");
                        StringBuilder message = new StringBuilder();
                        while ((line = reader.ReadLine()) != ".")
                        {
                            if (line == null)
                            {
                                return;
                            }
                            message.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                        }
                        File.WriteAllText(Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + NewSecret() + ".eml"), message.ToString());
                        from = null;
                        to.Clear();
                        writer.WriteLine("250 2.6.0 Queued mail for delivery");
                        break;
                    case "RSET":
                        from = null;
                        to.Clear();
                        writer.WriteLine("250 2.0.0 OK");
                        break;
                    case "NOOP":
                        writer.WriteLine("250 2.0.0 OK");
                        break;
                    case "QUIT":
                        writer.WriteLine("221 2.0.0 Service closing transmission channel");
                        return;
                    default:
                        writer.WriteLine("500 5.3.3 Unrecognized command");
                        break;
                }
            }
        }
    }
}
