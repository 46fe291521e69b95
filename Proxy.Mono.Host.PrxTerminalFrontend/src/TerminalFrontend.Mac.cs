/*
 * Runs an interactive text shell for one client over a single stream. Start stores the
 * configuration, initializes the process manager and launches a background task that clears the
 * screen, prints a header and then loops: prompt, read a line through a LineEditor, execute it. A
 * line is the help text, a screen reset, a login that picks the identity to run as, or otherwise a
 * program started under that identity on the same stream. The class serves as its own
 * ITerminalServices, so every editor it creates reads through GetChar and echoes through
 * WriteOutput. Stop cancels the shared token, waits for the task, then shuts down the process
 * manager and disposes the configuration.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Host.PrxTerminalFrontendLib
{
    internal class TerminalFrontend : ITerminalFrontend, ITerminalServices 
    {
        private const string HelpLineEnd = "\r\n";
        private const string HelpParagraphEnd = "\r\n\r\n";
        /// <summary>
        /// Non-null exactly between Start and Stop, and only read or written under Lock, so Start
        /// refuses a second run and Stop refuses when nothing runs.
        /// </summary>
        private Task? ProcessingTask = null;
        private object Lock = new object();
        /// <summary>
        /// Replaced by each Start; its token is handed to GetChar reads and to the program launched
        /// by ExecuteCmdRun.
        /// </summary>
        private CancellationTokenSource CancellationCloseSignal = new CancellationTokenSource();
        /// <summary>
        /// Placeholder only; the constructor always overwrites it.
        /// </summary>
        private Version TerminalVersion = new Version(0, 1, 1);
        private InstanceLogger? instanceLogger = null;
        /// <summary>
        /// Lives for the whole object, so lines from earlier sessions stay recallable; only the
        /// main prompt's editor gets it, not the username or password prompts.
        /// </summary>
        private LineHistory History = new LineHistory();
        private Mac.ProcessManager ProcMgr = new Mac.ProcessManager();
        /// <summary>
        /// One shared value; ExecuteCommand returns it on every path.
        /// </summary>
        private readonly TerminalLoopAction ActionContinue = new TerminalLoopAction(TerminalLoopAction.ActionType.Continue, null);

        // Constructor and Stored Properties

        public TerminalFrontend(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            ClientStream = stream;
            // UTF-8 with no encoding detection, a 1024 buffer and leaveOpen true, so the reader
            // never closes ClientStream; the processing task closes it instead.
            ClientStreamReader = new StreamReader(ClientStream, System.Text.Encoding.UTF8, false, 1024, true);

            var assembly = System.Reflection.Assembly.GetEntryAssembly();
            var informationalVersion = assembly?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            var versionOfProgram = assembly?.GetName().Version;
            // A "+suffix" of build metadata on the informational version is left out.
            var version = informationalVersion ?? versionOfProgram?.ToString() ?? "11.0.0.1";
            // Build metadata is cut at '+', e.g. "2.3.4+abc" becomes 2.3.4; the Version
            // constructor throws on text that is not two to four dot-separated numbers.
            TerminalVersion = new Version(version.Split('+')[0]);
        }
        /// <summary>
        /// Assigned by Start and cleared by Stop, so TerminalWidth, TerminalHeight and every
        /// command handler depend on the terminal running.
        /// </summary>
        private TerminalConfiguration CurrentConfiguration { get; set; } = null!;
        public int TerminalWidth { get { return CurrentConfiguration.TerminalWidth; } }
        public int TerminalHeight { get { return CurrentConfiguration.TerminalHeight; } }

        // Main loop

        public Task Start(TerminalConfiguration config)
        {
            lock (Lock)
            {
                if (ProcessingTask != null)
                    throw new InvalidOperationException("Terminal is already running");

                CurrentConfiguration = config;
                // A fresh source is needed because Stop leaves the previous one cancelled.
                CancellationCloseSignal = new CancellationTokenSource();

                ProcMgr.Initialize();

                // Task.Run returns at once; the task returned to the caller ends only when
                // TerminalLoop throws, e.g. EndOfStreamException from GetChar when the client
                // disconnects.
                ProcessingTask = Task.Run( async () =>
                {
                    try
                    {
                        await ResetScreen();
                        await WriteHeader(true);
                        await TerminalLoop();
                    }
                    catch(Exception e)
                    {
                        // The exception is logged and not rethrown, so the returned task completes
                        // without a fault.
                        Log.WriteError("Shell Start");
                        Log.WriteException(e);
                    }
                    finally
                    {
                        // Closing here ends the client session however the loop ended, before
                        // Stop's wait returns.
                        ClientStream.Close();
                    }
                });

                return ProcessingTask;
            }
        }
        public void Stop()
        {
            Task? waitTask = null;
            lock (Lock)
            {
                if (ProcessingTask == null)
                    throw new InvalidOperationException("Terminal is not running");

                // Cancellation reaches a program started through ExecuteCmdRun and a pending read
                // in the line editor.
                CancellationCloseSignal.Cancel();
                // Cleared under the lock so a later Start is allowed.
                waitTask = ProcessingTask;
                ProcessingTask = null;

                // The processing task has ended before what it uses is shut down and disposed.
                waitTask.Wait();
                // Shutdown and disposal come only after Wait, so nothing in the loop still uses
                // the process manager or configuration.
                ProcMgr.Shutdown();
                CurrentConfiguration.Dispose();
                CurrentConfiguration = null!;
            }
        }
        private async Task TerminalLoop() 
        {
            TerminalLoopAction loopAction = ActionContinue;
            // ExecuteCommand always returns ActionContinue, so this loop is left only by an
            // exception.
            while (loopAction.Action == TerminalLoopAction.ActionType.Continue)
            {
                await WritePrompt();
                // Blocks until Enter; a closed stream or a cancelled read throws here and ends the
                // loop.
                var cmdLine = await ProcessInput();
                
                loopAction = await ExecuteCommand(cmdLine);
            }
        }

        // Output

        private async Task WritePrompt()
        {
            // "\r" returns to column zero first, so the prompt always starts the line.
            await WriteOutput("\r>");
        }
        /// <summary>
        /// The first header adds the login and help hints; later ones, printed after a program
        /// exits, show only version and identity.
        /// </summary>
        private async Task WriteHeader(bool firstHeaderInSession)
        {
            if (firstHeaderInSession)
            {
                await WriteBlankLine();
                await WriteVersion();
                await WriteOutput("Use \"login\" to establish the identity to use to run programs.\r\n");
                await WriteOutput("Use \"help\" to get list of available commands.\r\n");
                await WriteUsername();
                await WriteBlankLine();
            }
            else
            {
                await WriteBlankLine();
                await WriteVersion();
                await WriteUsername();
                await WriteBlankLine();
            }
        }
        private async Task WriteHelp()
        {
            // Lines wrap at the terminal width; the bold escape sequences are not counted toward
            // it.
            PrettyPrinter printer = new PrettyPrinter(CurrentConfiguration.TerminalWidth);
            printer.AppendLine("Available commands:");
            printer.AppendEmptyLine();
            // Indents the three command entries by two spaces; RemoveMargin below undoes it for
            // the closing paragraph.
            printer.AppendMargin(2);
            printer.AppendLine("\x1b[1mhelp\x1b[0m - Displays this help message.");
            printer.AppendEmptyLine();
            printer.AppendLine("\x1b[1mcls\x1b[0m - Reset Terminal screen.");
            printer.AppendEmptyLine();
            printer.AppendLine("\x1b[1mlogin [username]\x1b[0m – logs in as the specified username to establish the user that programs will be run as. Use 'system' or 'console' as username to adopt the System account identity (if you have permissions), or the console user identity (if there is a console user). Enter login with no username to see these choices.");
            printer.AppendEmptyLine();
            printer.RemoveMargin(2);
            printer.AppendLine("All other command lines are assumed to be the name of an executable file (either on the system PATH, or with an explicit path specified) and the remainder of the line are the arguments for the program.");
            await WriteOutput(printer.ToString());
        }

        private async Task WriteBlankLine()
        {
            await WriteOutput(TerminalFrontend.HelpLineEnd);
        }
        private async Task WriteVersion()
        {
            var version = string.Format("{0}.{1}.{2}", TerminalVersion.Major, TerminalVersion.Minor, TerminalVersion.Build);
            await WriteOutput("PROXY Pro Terminal Host [Version " + version + "]" + TerminalFrontend.HelpLineEnd);
        }
        private async Task WriteUsername()
        {
            // Anonymous is the state before any login; the impersonation user reference is only
            // read otherwise.
            if (CurrentConfiguration.UserType == TerminalConfiguration.ImpersonationUserType.Anonymous)
            {
                await WriteOutput("Now logged in as = << No user established >>" + TerminalFrontend.HelpLineEnd);
            }
            else
            {
                if (CurrentConfiguration.GetImpersonationUserRef().IsElevated)
                    await WriteOutput("Now logged in as " + CurrentConfiguration.GetImpersonationUserRef().UserName + " (Administrator)" + TerminalFrontend.HelpLineEnd);
                else
                    await WriteOutput($"Now logged in as {CurrentConfiguration.GetImpersonationUserRef().UserName}. Default Shell is {CurrentConfiguration.GetImpersonationUserRef().UserShell}." + TerminalFrontend.HelpLineEnd);
            }
        }
        /// <summary>
        /// Called right after a login; with no identity or no known shell it only logs and returns,
        /// leaving the client at the prompt.
        /// </summary>
        private async Task RunDefaultShellForUser() 
        {
            if (CurrentConfiguration.UserType == TerminalConfiguration.ImpersonationUserType.Anonymous)
            {
                Log.WriteError("Cannot run default shell, no user established.");
                return;
            }

            var shell = CurrentConfiguration.GetImpersonationUserRef().UserShell;
            if (string.IsNullOrEmpty(shell) == true)
            {
                Log.WriteError("Cannot determine default shell for the user: " + CurrentConfiguration.GetImpersonationUserRef().UserName);
                return;
            }

            try
            {
                var cmdLine = new List<string> { shell };
                // ExecuteCmdRun reports true only when the shell ran without error, so the header
                // is redrawn only after a real session.
                if (await ExecuteCmdRun(cmdLine))
                    await WriteHeader(false);
            }
            catch (Exception e)
            {
                Log.WriteError("Shell RunDefaultShellForUser");
                Log.WriteException(e);
                await WriteOutput($"Cannot run default shell '{shell}', error: {e.Message}\r\n");
            }
        }
        private async Task WriteConsoleUsername()
        {
            if (CurrentConfiguration.HasConsoleUser == false)
            {
                await WriteOutput("Console user     = << Not Logged In >>" + TerminalFrontend.HelpLineEnd);
                return;
            }

            // The names come from Environment inside a callback run under the Console
            // impersonation type, not from the ConsoleUser object, which supplies only IsElevated.
            await CurrentConfiguration.RunImpersonatedAsyncAsUser(async () => {
                if (CurrentConfiguration.ConsoleUser.IsElevated)
                    await WriteOutput($"Console user     = {System.Environment.UserDomainName}\\{System.Environment.UserName} (Administrator)" + TerminalFrontend.HelpLineEnd);
                else
                    await WriteOutput($"Console user     = {System.Environment.UserDomainName}\\{System.Environment.UserName}" + TerminalFrontend.HelpLineEnd);
            }, TerminalConfiguration.ImpersonationUserType.Console);
        }

        private async Task ResetTerminal()
        {
            // ESC c is the full terminal reset, which is how "cls" clears everything.
            await WriteOutput(VT100.RESET);
        }
        private async Task ResetScreen()
        {
            // Bar cursor, clear the whole screen, then home the cursor, in that order, so output
            // restarts at the top-left.
            await WriteOutput(VT100.CURSOR_BLINKING_BAR);
            await WriteOutput(VT100.CLEAR_SCREEN);
            await WriteOutput(VT100.CURSOR_HOME);
        }

        public async Task WriteOutput(string text)
        {
            // Writes straight to the stream, bypassing ClientStreamReader; LineEditor echo and
            // launched programs share this stream.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
            await ClientStream.WriteAsync(data, 0, data.Length);
        }

        // Processing

        private async Task<TerminalLoopAction> ExecuteCommand(string cmdLine) 
        {
            if (cmdLine == null)
                throw new ArgumentNullException(nameof(cmdLine));

            // Trimmed before anything else, so history stores the trimmed text and blank lines are
            // neither recorded nor executed.
            cmdLine = cmdLine.Trim();
            if (string.IsNullOrEmpty(cmdLine))
                return ActionContinue;

            History.Add(cmdLine);

            try
            {
                // help and cls must be the entire line (case-insensitive), so "help me" falls
                // through and runs a program named "help" with argument "me".
                if ( TerminalFrontend.Compare(cmdLine, "help") )
                {
                    await WriteHelp();
                    await WriteBlankLine();
                    return ActionContinue;
                }
                if (Compare(cmdLine, "cls") == true)
                {
                    await ResetTerminal();
                    return ActionContinue;
                }

                var commands = ParseCmdLine(cmdLine);
                if (commands.Count > 0)
                {
                    // login is recognized by its first token only, case-insensitive; the remaining
                    // tokens are its arguments.
                    if (Compare("login", commands[0]) == true)
                    {
                        commands.RemoveAt(0);
                        await ExecuteCmdLogin(commands);
                        return ActionContinue;
                    }
                    else if (await ExecuteCmdRun(commands))
                    {
                        await WriteHeader(false);
                        return ActionContinue;
                    }
                    else
                    {
                        await WriteBlankLine();
                        return ActionContinue;
                    }
                }

                // Reached only when ParseCmdLine yields no tokens, e.g. a line consisting of just
                // "" (two quotes).
                await WriteOutput("Unknown command: " + cmdLine + TerminalFrontend.HelpLineEnd);
            }
            catch (Exception e) 
            { 
                Log.WriteError("Shell ExecuteCommand");
                Log.WriteException(e);
                await WriteOutput("Error: " + e.Message + TerminalFrontend.HelpLineEnd); 
            }

            return ActionContinue;
        }
        private async Task ExecuteCmdLogin(List<string> cmdParsed)
        {
            // Assigned in both branches below before use.
            string username = null!;
            if (cmdParsed.Count >= 1)
            {
                username = cmdParsed[0];
                Log.WriteInfo("Shell ExecuteCmdLogin " + username);
            }
            else
            {
                Log.WriteInfo("Shell ExecuteCmdLogin");

                await WriteUsername();
                await WriteConsoleUsername();

                if(CurrentConfiguration.HasSystemUser == true)
                {
                    await WriteOutput("Enter 'system' as the username to adopt the System account identity" + TerminalFrontend.HelpLineEnd);
                }
                if (CurrentConfiguration.HasConsoleUser == true)
                {
                    await WriteOutput("Enter 'console' as the username to adopt the console user identity" + TerminalFrontend.HelpLineEnd);
                }

                await WriteBlankLine();
                // With no argument the user is asked interactively, with echo on and no history.
                username = await GetUsername();
            }

            // Runs before the identity is chosen, so it happens even when the login below fails.
            ProcMgr.Restart();

            // Case-insensitive, so "Console" or "SYSTEM" pick the built-in identities; any other
            // text is an account name that needs a password.
            if (TerminalFrontend.Compare(username, "console"))
            {
                if (CurrentConfiguration.ConsoleUser == null)
                {
                    await WriteOutput("Cannot login as console user, console user is not set." + TerminalFrontend.HelpLineEnd);
                    return;
                }

                CurrentConfiguration.SetImpersonationUserType(TerminalConfiguration.ImpersonationUserType.Console);
                CurrentConfiguration.GetImpersonationUserRef().TryToElevate();
            }
            else if (TerminalFrontend.Compare(username, "system"))
            {
                if (CurrentConfiguration.CanBeSystem == false)
                {
                    await WriteOutput("Cannot login as system user." + TerminalFrontend.HelpLineEnd);
                    return;
                }
                if (CurrentConfiguration.SystemUser == null)
                {
                    await WriteOutput("Cannot login as system user, system user is not set." + TerminalFrontend.HelpLineEnd);
                    return;
                }

                CurrentConfiguration.SetImpersonationUserType(TerminalConfiguration.ImpersonationUserType.System);
            }
            else
            {
                // Throws ArgumentException on a malformed name, which ExecuteCommand's catch
                // prints as "Error: ...".
                var (domain, user) = ParseUsername(username);

                // Read with echo suppressed; an empty password stops the login before any
                // impersonation is attempted.
                string passwordStr = await GetPassword();
                if (string.IsNullOrEmpty(passwordStr))
                {
                    await WriteOutput("Password cannot be empty." + TerminalFrontend.HelpLineEnd);
                    return;
                }

                try
                {
                    // The previous concrete user is released first; if the new impersonation
                    // throws, the catch returns with none set in its place.
                    CurrentConfiguration.DisposeConcreteUser();

                    var impersonation = new Mac.MacImpersonation(domain, user, passwordStr, CurrentConfiguration.CanAdjustSession, true);
                    CurrentConfiguration.SetConcreteUser(impersonation);
                }
                catch (Exception e) 
                {
                    Log.WriteError("Shell ExecuteCmdLogin");
                    Log.WriteException(e);
                    await WriteOutput("Cannot impersonate user, error: " + e.Message + TerminalFrontend.HelpLineEnd);
                    return;
                }
            }

            // A successful login prints the new identity and starts that user's default shell
            // straight away.
            await WriteUsername();
            await RunDefaultShellForUser();
        }
        /// <summary>
        /// Returns true only when the program started and finished without an exception; on failure
        /// it writes the error and returns false.
        /// </summary>
        private async Task<bool> ExecuteCmdRun(List<string> cmdParsed)
        {
            if (cmdParsed.Count < 1)
            {
                await WriteOutput("Not enough parameters: missing application name." + TerminalFrontend.HelpLineEnd);
                return false;
            }

            var program = cmdParsed[0];
            var arguments = "";
            // Arguments are rejoined with single spaces, so quoting from ParseCmdLine is not kept:
            // tokens [ls, My Dir] become "ls My Dir".
            for (int i = 1; i < cmdParsed.Count; ++i)
            {
                arguments += cmdParsed[i];
                if (i < cmdParsed.Count - 1)
                    arguments += " ";
            }

            Log.WriteInfo("Shell ExecuteCmdRun " + program + " " + arguments);

            // Taken before the anonymous check so the finally below disposes it on every path.
            var impersonation = CurrentConfiguration.GetImpersonationUser();
            try
            {
                if (CurrentConfiguration.UserType == TerminalConfiguration.ImpersonationUserType.Anonymous)
                    throw new Exception("An anonymous identity cannot perform an impersonation");

                var trm = new Mac.MacTerminal(ProcMgr);
                // The program reads and writes the client stream directly, and Stop's cancellation
                // reaches it through the token.
                await trm.StartAsUser(program + " " + arguments, CurrentConfiguration.TerminalWidth, CurrentConfiguration.TerminalHeight, ClientStream, impersonation, CancellationCloseSignal.Token);
            }
            catch (FileNotFoundException e)
            {
                Log.WriteError("Shell ExecuteCmdRun");
                Log.WriteException(e);
                await WriteOutput($"{program} is not recognized as an internal or external command,{TerminalFrontend.HelpLineEnd}operable program or batch file.{TerminalFrontend.HelpLineEnd}");
                return false;
            }
            catch (Exception e)
            {
                Log.WriteError("Shell ExecuteCmdRun");
                Log.WriteException(e);
                await WriteOutput("Cannot run a program, error: " + e.Message + TerminalFrontend.HelpLineEnd);
                return false;
            }
            finally 
            {
                impersonation.Dispose();
            }

            return true;
        }

        // Helper functions
        private (string domain, string username) ParseUsername(string username)
        {
            if (string.IsNullOrEmpty(username))
                throw new ArgumentException("Invalid username format");

            username = username.Trim();

            // Check for backslash first (highest priority)
            if (username.Contains("\\"))
            {
                var parts = username.Split('\\');
                if (parts.Length != 2 || string.IsNullOrEmpty(parts[1]))
                    throw new ArgumentException("Invalid username format");

                // Empty domain means local machine
                if (string.IsNullOrEmpty(parts[0]))
                    return (".", parts[1]);

                return (parts[0], parts[1]);
            }

            // Check for @ symbol
            if (username.Contains("@"))
            {
                // No domain is returned when using UPN format
                return (null!, username);
            }


            return (".", username);
        }

        private async Task<string> GetUsername()
        {
            await WriteOutput("Username:");

            var editor = new LineEditor(this, false, null);
            return await editor.GetLine();
        }
        private async Task<string> GetPassword()
        {
            await WriteOutput("Password:");

            var editor = new LineEditor(this, true, null);
            return await editor.GetLine();
        }

        private async Task<string> ProcessInput()
        {
            var editor = new LineEditor(this, false, History);
            return await editor.GetLine();
        }
        /// <summary>
        /// Returns one decoded character per call, so a multi-byte UTF-8 character arrives as one
        /// char; a zero-length read means end of stream and throws, ending the loop.
        /// </summary>
        public async Task<char> GetChar()
        {
            char[] buffer = new char[1];
            if (await ClientStreamReader.ReadAsync(buffer.AsMemory(0, 1), CancellationCloseSignal.Token) == 0)
                throw new EndOfStreamException();

            return buffer[0];
        }

        /// <summary>
        /// Case-insensitive comparison with the current culture.
        /// </summary>
        private static bool Compare(string command, string input)
        {
            return string.Compare(command, input, true) == 0;
        }
        /// <summary>
        /// Double quotes toggle grouping and are dropped; spaces inside quotes are kept, and runs
        /// of spaces yield no empty tokens. Example: run "a b"  c gives [run, a b, c]; an unclosed
        /// quote, as in a "b c, gives [a, b c].
        /// </summary>
        private static List<string> ParseCmdLine(string input)
        {
            List<string> parts = new List<string>();
            System.Text.StringBuilder currentPart = new System.Text.StringBuilder();
            bool insideQuotes = false;

            foreach (char c in input)
            {
                if (c == '\"')
                {
                    // Toggle the insideQuotes flag if we encounter a double quote
                    insideQuotes = !insideQuotes;
                }
                else if (c == ' ' && !insideQuotes)
                {
                    // If we encounter a space and we are not inside quotes, split here
                    if (currentPart.Length > 0)
                    {
                        parts.Add(currentPart.ToString());
                        currentPart.Clear();
                    }
                }
                else
                {
                    // Add all other characters, including spaces inside quotes, to the current part
                    currentPart.Append(c);
                }
            }
            // After the loop, we need to add any remaining part to the result list
            if (currentPart.Length > 0)
            {
                parts.Add(currentPart.ToString());
            }
            return parts;
        }


        public Stream ClientStream { get; private set; } = null!;
        public StreamReader ClientStreamReader { get; private set; } = null!;
        /// <summary>
        /// Created on first use, bound to this instance.
        /// </summary>
        private InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                    instanceLogger = new InstanceLogger(Debug.Log, this);
                return instanceLogger;
            }
        }

        /// <summary>
        /// TerminalLoop keeps looping only while Action is Continue.
        /// </summary>
        private struct TerminalLoopAction
        {
            public TerminalLoopAction(ActionType action, object? actionData)
            {
                Action = action;
                ActionData = actionData;
            }
            public ActionType Action { get; private set; }
            public object? ActionData { get; private set; }

            public enum ActionType
            {
                None = 0,
                Continue = 1,
                Stop = 2,
            }
        }

    }
}
