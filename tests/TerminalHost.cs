/*
 * Creates a local test account and starts the host program with port argument 0. It learns the
 * chosen port from the program's first output line and collects its error output. TerminalClient
 * talks to that port over raw TCP, sending keystrokes and gathering decoded output up to a marker.
 * Run executes helper commands and returns their trimmed output.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace Proxy.Tests
{
    /// <summary>
    /// The terminal host program started from the tests' folder on a free port, and a raw client
    /// of it that reads what the host writes until an expected text arrives.
    /// </summary>
    public sealed class TerminalHost : IDisposable
    {
        public const string User = "prxtest";
        public const string Password = "Prx-test-1";

        private readonly Process process_;
        private readonly StringBuilder errors_ = new StringBuilder();

        public TerminalHost() : this(new string[0])
        {
        }

        internal TerminalHost(params string[] consoleUser)
        {
            // The tests run as root and make the local account that login NAME uses.
            Run("sh", "-c", $"id {User} >/dev/null 2>&1 || useradd -m -s /bin/bash {User}");
            // Sets the password every time, so it matches Password even if the account already
            // existed.
            Run("sh", "-c", $"echo '{User}:{Password}' | chpasswd");

            var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Proxy.Mono.Host.PrxTerminalFrontend"))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Port 0 goes first, then each console user name as a further argument.
            startInfo.ArgumentList.Add("0");
            foreach (var user in consoleUser)
                startInfo.ArgumentList.Add(user);
            process_ = Process.Start(startInfo)!;
            // Standard error is read in the background into errors_. Access is locked because the
            // handler runs on another thread while Errors reads the buffer.
            process_.ErrorDataReceived += (sender, e) => { lock (errors_) errors_.AppendLine(e.Data); };
            process_.BeginErrorReadLine();
            // Blocks until the first output line, which reports the listening address; the port is
            // the text after its last colon.
            string line = process_.StandardOutput.ReadLine()!;
            Assert.StartsWith("Listening on 127.0.0.1:", line);
            Port = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
        }

        public int Port { get; }

        public int ProcessId
        {
            get { return process_.Id; }
        }

        public string Errors
        {
            get { lock (errors_) return errors_.ToString(); }
        }

        public TerminalClient Connect()
        {
            return new TerminalClient(Port);
        }

        public static string Run(string program, params string[] args)
        {
            var startInfo = new ProcessStartInfo(program) { RedirectStandardOutput = true };
            foreach (var arg in args)
                startInfo.ArgumentList.Add(arg);
            using var process = Process.Start(startInfo)!;
            // Reads all output before waiting for exit, so a full output pipe cannot hold up the
            // child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Trim();
        }

        public void Dispose()
        {
            // Kills the host and waits, so the process has ended by the time the fixture is gone.
            process_.Kill();
            process_.WaitForExit();
        }
    }

    public sealed class TerminalClient : IDisposable
    {
        public const string Prompt = "\r>";

        private readonly TcpClient client_;
        /// <summary>
        /// A single decoder across reads keeps intact a UTF-8 character split between two reads.
        /// </summary>
        private readonly Decoder decoder_ = Encoding.UTF8.GetDecoder();
        private string pending_ = "";

        public TerminalClient(int port)
        {
            client_ = new TcpClient("127.0.0.1", port);
        }

        public void Send(string keys)
        {
            client_.GetStream().Write(Encoding.UTF8.GetBytes(keys));
        }

        /// <summary>
        /// What the host wrote up to the end of the expected text; the rest is kept for the next
        /// read.
        /// </summary>
        public string ReadUntil(string expected)
        {
            var stream = client_.GetStream();
            // Each read waits at most 20 seconds before Read throws.
            stream.ReadTimeout = 20000;
            byte[] buffer = new byte[4096];
            char[] chars = new char[4096];
            int at;
            while ((at = pending_.IndexOf(expected, StringComparison.Ordinal)) < 0)
            {
                int count = stream.Read(buffer, 0, buffer.Length);
                // A read of 0 bytes means the host closed the connection; the message shows what
                // was still awaited and what had arrived.
                Assert.True(count > 0, "The host closed the connection before: " + expected + "\nafter: " + pending_);
                pending_ += new string(chars, 0, decoder_.GetChars(buffer, 0, count, chars, 0));
            }
            // For pending "ab\r>cd" and expected "\r>", at is 2, so the call returns "ab\r>" and
            // keeps "cd".
            string text = pending_.Substring(0, at + expected.Length);
            pending_ = pending_.Substring(at + expected.Length);
            return text;
        }

        public void Dispose()
        {
            client_.Dispose();
        }
    }
}
