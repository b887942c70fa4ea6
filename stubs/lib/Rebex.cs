// Stand-in for the Rebex mail library, which needs a paid licence key. It holds no valid key
// and makes none, so every connection is refused for the licence, as an unlicensed copy would be.
using System;

#pragma warning disable 67 // Smtp's events: nothing is sent, so nothing raises them.

namespace Rebex
{
    public static class Licensing
    {
        public static string Key { get; set; }

        internal static void Check()
        {
            throw new InvalidOperationException("The Rebex licence key is not valid.");
        }
    }
}

namespace Rebex.Net
{
    public enum SslMode { None, Implicit, Explicit }

    public enum SmtpAuthentication { Auto, Plain, Login, XOAuth2 }

    public class SmtpCommandSentEventArgs : EventArgs
    {
        public string Command { get; set; }
    }

    public class SmtpResponseReadEventArgs : EventArgs
    {
        public string Response { get; set; }
    }

    public class Imap : IDisposable
    {
        public string Connect(string serverName, SslMode security)
        {
            Licensing.Check();
            return serverName;
        }

        public void Login(string userName, string password)
        {
            Licensing.Check();
        }

        public void Dispose()
        {
        }
    }

    public class Smtp : IDisposable
    {
        public event EventHandler<SmtpCommandSentEventArgs> CommandSent;
        public event EventHandler<SmtpResponseReadEventArgs> ResponseRead;

        public void Connect(string serverName, SslMode security)
        {
            Licensing.Check();
        }

        public void Login(string oAuthToken, SmtpAuthentication method)
        {
            Licensing.Check();
        }

        public void Send(string from, string to, string subject, string body)
        {
            Licensing.Check();
        }

        public void Dispose()
        {
        }
    }
}
