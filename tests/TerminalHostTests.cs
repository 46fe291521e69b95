/*
 * Drives the terminal host over TCP as a user would. It checks the opening screen, help wrapping
 * and clearing, line editing and history, and logins by name, as system and as console user. It
 * runs programs under the logged-in identity, stops a session in process and recovers from a
 * dropped connection. Most tests share one host through the class fixture; tests needing a console
 * user or their own error output start their own host.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Proxy.Mono.Host.PrxTerminalFrontendLib;

namespace Proxy.Tests
{
    public class TerminalHostTests : IClassFixture<TerminalHost>
    {
        private const string Header = "Terminal Host [Version 11.0.0]\r\n";
        private readonly TerminalHost host_;

        public TerminalHostTests(TerminalHost host)
        {
            host_ = host;
        }

        [Fact]
        public void SessionStartsWithHeaderAndPrompt()
        {
            using var client = host_.Connect();
            string start = client.ReadUntil(TerminalClient.Prompt);
            // The session opens with escape sequences for cursor style, clearing the screen and
            // moving the cursor home.
            Assert.StartsWith("\x1b[5 q\x1b[2J\x1b[H\r\n", start);
            Assert.Contains(Header +
                "Use \"login\" to establish the identity to use to run programs.\r\n" +
                "Use \"help\" to get list of available commands.\r\n" +
                "Now logged in as = << No user established >>\r\n\r\n\r>", start);
        }

        [Fact]
        public void HelpIsWrappedAndClsResets()
        {
            using var client = host_.Connect();
            client.ReadUntil(TerminalClient.Prompt);

            client.Send("help\r");
            string help = client.ReadUntil(TerminalClient.Prompt);
            Assert.Contains("Available commands:", help);
            // Colour sequences are stripped before measuring, and every line must then fit in 80
            // columns; the two lines checked show where the help text wraps.
            var lines = Regex.Replace(help, @"\x1b\[[0-9;]*m", "").Split("\r\n");
            Assert.All(lines, line => Assert.True(line.Length <= 80, line));
            Assert.Contains("  identity (if there is a console user). Enter login with no username to see", lines);
            Assert.Contains("line are the arguments for the program.", lines);

            client.Send("cls\r");
            // cls echoes the command, sends ESC c to reset the terminal, then shows the prompt.
            Assert.Equal("cls\r\n\u001bc\r>", client.ReadUntil(TerminalClient.Prompt));
        }

        [Fact]
        public void EditedAndRecalledLinesRunAsShown()
        {
            using var client = host_.Connect();
            client.ReadUntil(TerminalClient.Prompt);
            // Logging in as system and leaving its shell gives the identity that running echo
            // needs.
            client.Send("login system\r");
            client.ReadUntil("# ");
            client.Send("exit\r");
            client.ReadUntil(TerminalClient.Prompt);

            const string Left = "\x1b[D", Right = "\x1b[C", Home = "\x1b[H", End = "\x1b[F", Delete = "\x1b[3~";
            const string CtrlLeft = "\x1b[1;5D", CtrlRight = "\x1b[1;5C", Backspace = "\x7f";
            // Left and Delete drop Q. Home and CtrlRight go to the end of "ech", where "o" makes
            // "echo". End and CtrlLeft go to the start of "btaXgamma", and after Right, "e" makes
            // "betaXgamma". CtrlRight reaches the end of the line, and five Lefts stop just after
            // X. Backspace removes the X, and the space splits "beta gamma".
            client.Send("ech alpha btaXgammaQ" + Left + Delete + Home + CtrlRight + "o" + End + CtrlLeft + Right + "e" +
                CtrlRight + Left + Left + Left + Left + Left + Backspace + " \r");
            Assert.Contains("\r\nalpha beta gamma\r\n", client.ReadUntil(TerminalClient.Prompt));

            // The blank line is not kept, so two lines up and one down is the echo line again.
            client.Send("\r");
            client.ReadUntil(TerminalClient.Prompt);
            client.Send("\x1b[A\x1b[A\x1b[B\r");
            Assert.Contains("\r\nalpha beta gamma\r\n", client.ReadUntil(TerminalClient.Prompt));
        }

        [Fact]
        public void LoginWithoutNameShowsChoices()
        {
            using var client = host_.Connect();
            client.ReadUntil(TerminalClient.Prompt);

            client.Send("login\r");
            Assert.Equal("login\r\n" +
                "Now logged in as = << No user established >>\r\n" +
                "Console user     = << Not Logged In >>\r\n" +
                "Enter 'system' as the username to adopt the System account identity\r\n\r\n" +
                "Username:", client.ReadUntil("Username:"));
            client.Send("\r");
            // An empty username is rejected and the session goes back to the prompt.
            Assert.Contains("Error: Invalid username format\r\n", client.ReadUntil(TerminalClient.Prompt));

            client.Send("login console\r");
            // The shared host was started without a console user, so "console" cannot be adopted.
            Assert.Contains("Cannot login as console user, console user is not set.\r\n", client.ReadUntil(TerminalClient.Prompt));
        }

        [Fact]
        public void LoginByNameRunsTheUsersShell()
        {
            using var client = host_.Connect();
            client.ReadUntil(TerminalClient.Prompt);

            client.Send("login " + TerminalHost.User + "\r");
            client.ReadUntil("Password:");
            client.Send("\r");
            // An empty password gets its own message rather than an authentication error.
            Assert.Equal("\r\nPassword cannot be empty.\r\n\r>", client.ReadUntil(TerminalClient.Prompt));

            client.Send("login " + TerminalHost.User + "\r");
            client.ReadUntil("Password:");
            client.Send("wrong\r");
            Assert.StartsWith("\r\nCannot impersonate user, error: Authentication failed ", client.ReadUntil(TerminalClient.Prompt));

            client.Send("login " + TerminalHost.User + "\r");
            client.ReadUntil("Password:");
            client.Send(TerminalHost.Password + "\r");
            Assert.Equal("\r\nNow logged in as prxtest. Default Shell is /bin/bash.\r\n", client.ReadUntil("/bin/bash.\r\n"));
            client.ReadUntil("$ ");
            client.Send("id -u; pwd\r");
            string uid = TerminalHost.Run("id", "-u", TerminalHost.User);
            // The shell runs with the account's uid, as the system's id command reports it, and
            // starts in the home directory.
            Assert.Contains($"\r{uid}\r\n/home/{TerminalHost.User}\r\n", client.ReadUntil("$ "));
            client.Send("exit\r");
            // Leaving the shell reprints the header and keeps the identity.
            Assert.EndsWith(Header + "Now logged in as prxtest. Default Shell is /bin/bash.\r\n\r\n\r>", client.ReadUntil(TerminalClient.Prompt));
        }

        [Fact]
        public void ProgramsRunAsTheLoggedInIdentity()
        {
            using var client = host_.Connect();
            client.ReadUntil(TerminalClient.Prompt);
            client.Send("echo hello\r");
            // With no identity established, running a program fails.
            Assert.Contains("Cannot run a program, error: An anonymous identity cannot perform an impersonation\r\n", client.ReadUntil(TerminalClient.Prompt));

            client.Send("login system\r");
            // system maps to root, whose shell prompts with "# ".
            Assert.Contains("Now logged in as root. Default Shell is /bin/bash.\r\n", client.ReadUntil("# "));
            client.Send("echo $((6*7))\r");
            Assert.Contains("\r42\r\n", client.ReadUntil("# "));
            client.Send("exit\r");
            Assert.EndsWith(Header + "Now logged in as root. Default Shell is /bin/bash.\r\n\r\n\r>", client.ReadUntil(TerminalClient.Prompt));

            // A line that is not a host command runs as a program under the logged-in identity;
            // afterwards the header and identity are shown again.
            client.Send("echo hello world\r");
            string output = client.ReadUntil(TerminalClient.Prompt);
            Assert.Contains("\r\nhello world\r\n", output);
            Assert.EndsWith(Header + "Now logged in as root. Default Shell is /bin/bash.\r\n\r\n\r>", output);
            // The pseudo-terminal pairs of the programs that have ended are closed.
            Assert.DoesNotContain(new DirectoryInfo($"/proc/{host_.ProcessId}/fd").GetFiles(), fd => fd.LinkTarget?.StartsWith("/dev/pt") == true);

            client.Send("nosuchprogram --flag\r");
            // A program that cannot start is reported by the helper, and the session keeps serving
            // commands.
            Assert.Contains("prxptyhelper: nosuchprogram: No such file or directory\r\n", client.ReadUntil(TerminalClient.Prompt));
            client.Send("echo still here\r");
            Assert.Contains("\r\nstill here\r\n", client.ReadUntil(TerminalClient.Prompt));
        }

        [Fact]
        public void ConsoleUserCanBeAdopted()
        {
            using var host = new TerminalHost(TerminalHost.User);
            using var client = host.Connect();
            client.ReadUntil(TerminalClient.Prompt);

            client.Send("login\r");
            string choices = client.ReadUntil("Username:");
            // The console user shows as the machine name, a backslash and the user name.
            Assert.Contains($"Console user     = {Environment.MachineName}\\{TerminalHost.User}\r\n", choices);
            Assert.Contains("Enter 'console' as the username to adopt the console user identity\r\n", choices);
            client.Send("console\r");
            Assert.Contains("Now logged in as prxtest. Default Shell is /bin/bash.\r\n", client.ReadUntil("$ "));
            client.Send("exit\r");
            client.ReadUntil(TerminalClient.Prompt);
        }

        [Fact]
        public void StopEndsASessionWaitingAtThePrompt()
        {
            // Runs the frontend inside the test over a loopback socket pair, so Stop can be called
            // directly; the listener is needed only for one accept.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var client = new TerminalClient(((IPEndPoint)listener.LocalEndpoint).Port);
            using var server = listener.AcceptTcpClient();
            listener.Stop();

            var frontend = new TerminalFrontend(server.GetStream());
            Task session = frontend.Start(new TerminalConfiguration(80, 24, null, false, null));
            client.ReadUntil(TerminalClient.Prompt);
            // Stop, called from another task while the session waits at the prompt, must return
            // within 5 s, and by then the session task has completed.
            Assert.True(Task.Run(frontend.Stop).Wait(5000), "Stop did not return");
            Assert.True(session.IsCompleted);
        }

        [Fact]
        public void DisconnectedSessionIsStoppedAndOthersAreServed()
        {
            using var host = new TerminalHost();
            using (var client = host.Connect())
            {
                client.ReadUntil(TerminalClient.Prompt);
            }
            var waited = System.Diagnostics.Stopwatch.StartNew();
            // Polls the error output for up to 10 s, since the host notices the disconnect on its
            // own schedule.
            while (!host.Errors.Contains("Disposing MacImpersonation and cleaning up PAM session for user 'root'") && waited.ElapsedMilliseconds < 10000)
                Thread.Sleep(50);
            // The closed connection surfaces as an EndOfStreamException, and the session's
            // impersonation for root is then disposed.
            Assert.Contains("EndOfStreamException", host.Errors);
            Assert.Contains("Disposing MacImpersonation and cleaning up PAM session for user 'root'", host.Errors);

            using var next = host.Connect();
            // A new connection still gets a fresh session with no user established.
            Assert.Contains("Now logged in as = << No user established >>", next.ReadUntil(TerminalClient.Prompt));
        }
    }
}
