/*
 * Runs a command on a pseudo console as an impersonated user and relays bytes between the
 * console's master descriptor and a client stream. StartAsUser creates the pseudo console and the
 * helper process, then starts three tasks: CopyFdToOutput polls the master through
 * WaitForReadableAsync and writes what it reads to the client, CopyInputToFd writes client input
 * to the master, and a third waits for the process to exit. Whichever task ends first ends the
 * session. A linked cancellation source then stops both relays, and the process is stopped if it
 * is still running before the descriptors are closed.
 */
using Proxy.Mono.Utility.PrxLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Proxy.Mono.Host.PrxTerminalFrontendLib.Mac
{
    internal class MacTerminal
    {
        private ProcessManager ProcMgr;

        private PrxLog.InstanceLogger? instanceLogger;

        PrxLog.InstanceLogger Log { get { return this.instanceLogger ??= new PrxLog.InstanceLogger(Debug.Log, this); } }

        /// <summary>
        /// Raw libc calls on descriptors; SetLastError lets callers read errno through
        /// Marshal.GetLastPInvokeError after a negative return.
        /// </summary>
        static class LibC
        {
            public const int EINTR = 4;
            public const int EAGAIN = 35;       // Would block on macOS
            public const int EWOULDBLOCK = 35;  // Same as EAGAIN on macOS

            // poll() definitions
            public const short POLLIN = 0x0001;
            public const short POLLERR = 0x0008;
            public const short POLLHUP = 0x0010;
            public const short POLLNVAL = 0x0020;

            /// <summary>
            /// Matches struct pollfd: int fd, short events, short revents; poll writes its results
            /// into revents, so the struct is passed by ref.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct PollFd
            {
                public int fd;
                public short events;
                public short revents;
            }

            [DllImport("libc", SetLastError = true)]
            public static extern int read(int fd, byte[] buf, int count);

            /// <summary>
            /// Taking the buffer as ref byte lets a caller pass ref buffer[offset] and write from
            /// the middle of an array without copying it.
            /// </summary>
            [DllImport("libc", SetLastError = true)]
            public static extern int write(int fd, ref byte buf, int count);

            [DllImport("libc", SetLastError = true)]
            public static extern int poll(ref PollFd fds, uint nfds, int timeout);
        }


        public MacTerminal(ProcessManager procMgr)
        {
            ProcMgr = procMgr;
        }

        /// <summary>
        /// The impersonation must be a MacImpersonation, because its uid, gid and home feed both
        /// the pty and the helper; any other implementation makes the casts throw.
        /// </summary>
        public async Task StartAsUser(string commandLine, int width, int height, Stream clientStream, ITerminalImpersonation impersonation, CancellationToken cancellationToken)
        {
            using PseudoConsole pseudoConsole = PseudoConsole.Create((ushort)width, (ushort)height, (MacImpersonation)impersonation);
            using Process process = ProcessFactory.StartAsUser(pseudoConsole, commandLine, ((MacImpersonation)impersonation));

            ProcMgr.AddProcess(process);

            // A separate source lets this method stop its own relays at the end without cancelling
            // the caller's token, while the registration forwards the caller's cancellation into
            // it.
            using var cancellationTokenSource = new CancellationTokenSource();
            using var registration = cancellationToken.Register(() => cancellationTokenSource.Cancel());

            Task pipeToOutputTask = Task.Run(async () => await CopyFdToOutput(pseudoConsole.masterFd, clientStream, cancellationTokenSource.Token));

            var writeToProcessTask = Task.Run(async () => await CopyInputToFd(clientStream, pseudoConsole.masterFd, cancellationTokenSource.Token));
            // WaitForExit blocks, so it runs on a pool thread; an exception is logged and then
            // counts as an exit for the WhenAny below.
            var waitForExit = Task.Run(() =>
            {
                try
                {
                    process.DotNetProcess.WaitForExit();
                }
                catch (Exception ex)
                {
                    Log.WriteError("Process wait for exit exception:");
                    Log.WriteException(ex);
                }
            });
            
            // The session ends at the first of three events: output reaches end of file or an
            // error, client input reaches end of stream, or the process exits.
            await Task.WhenAny(pipeToOutputTask, writeToProcessTask, waitForExit);

            try
            {
                // Gives the output relay up to 2000 ms to forward what the process wrote before it
                // exited; a cancelled caller token ends this wait early.
                await Task.WhenAny(pipeToOutputTask, Task.Delay(TimeSpan.FromMilliseconds(2000), cancellationTokenSource.Token));
            }
            catch (TaskCanceledException)
            {
            }

            // Stops both relays; the output relay notices within one 100 ms poll, and the token is
            // also passed to the input relay's ReadAsync.
            cancellationTokenSource.Cancel();

            // CloseMainWindow is tried first, and Kill follows if the process has not exited
            // within 1000 ms; failures here are logged and the cleanup goes on.
            if (!process.DotNetProcess.HasExited)
            {
                try
                {
                    process.DotNetProcess.CloseMainWindow();
                    if (process.DotNetProcess.WaitForExit(1000) == false)
                    {
                        process.DotNetProcess.Kill();
                        process.DotNetProcess.WaitForExit();
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteError("Process exit exception:");
                    Log.WriteException(ex);
                }
            }

            // Both relays have stopped before the pseudo console's descriptors are closed.
            await Task.WhenAll(pipeToOutputTask, writeToProcessTask);

            if(process.DotNetProcess.HasExited)
            {
                int exitCode = process.DotNetProcess.ExitCode;
            }
        }

        /// <summary>
        /// Forwards up to 4096 bytes per read and flushes after each chunk. It stops at end of
        /// file, on a poll failure, on a read error other than EINTR or EAGAIN, or on cancellation;
        /// cancellation is swallowed and other exceptions are logged, so the returned task never
        /// faults.
        /// </summary>
        public async Task CopyFdToOutput(int fd, Stream clientStream, CancellationToken cancellationToken = default)
        {
            try
            {
                byte[] buffer = new byte[4096];

                do
                {
                    if (!await WaitForReadableAsync(fd, cancellationToken))
                    {
                        break;
                    }

                    int bytesRead = LibC.read(fd, buffer, buffer.Length);
                    if (bytesRead == 0)
                    {
                        break;
                    }
                    if (bytesRead < 0)
                    {
                        // EAGAIN and EWOULDBLOCK share the value 35 here, so the switch retries
                        // both, and every other error reaches the break below. A continue goes to
                        // the loop's cancellation check and then polls again.
                        int error = Marshal.GetLastPInvokeError();
                        switch(error)
                        {
                            case LibC.EINTR:
                                continue; // Interrupted, retry read
                            case LibC.EAGAIN:
                                continue; // Would block, not usually EOF
                        }
                        if (error != LibC.EWOULDBLOCK)
                        {
                            break;
                        }
                    }
                    await clientStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    await clientStream.FlushAsync(cancellationToken);
                } while (!cancellationToken.IsCancellationRequested);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log.WriteError("CopyFdToOutput exception:");
                Log.WriteException(ex);
            }
        }

        /// <summary>
        /// Polls on a pool thread in 100 ms slices, so cancellation is seen within about 100 ms
        /// even when no data arrives. It returns true for readable data or a hang-up, and false on
        /// an error, on cancellation, or when poll fails with anything but EINTR.
        /// </summary>
        private async Task<bool> WaitForReadableAsync(int fd, CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                do
                {
                    var pollfd = new LibC.PollFd
                    {
                        fd = fd,
                        events = LibC.POLLIN,
                        revents = 0
                    };

                    int ret = LibC.poll(ref pollfd, 1, 100); // Wait with 100ms timeout

                    if (ret > 0)
                    {
                        // POLLIN is checked first, so buffered data is still read even when
                        // POLLHUP or POLLERR is set at the same time.
                        if ((pollfd.revents & LibC.POLLIN) != 0)
                        {
                            return true;  // Data ready
                        }
                        if ((pollfd.revents & (LibC.POLLERR | LibC.POLLNVAL)) != 0)
                        {
                            return false; // Error condition
                        }
                        if ((pollfd.revents & LibC.POLLHUP) != 0)
                        {
                            // After a hang-up, the next read drains what is left and then returns
                            // 0 or an error, which ends the relay.
                            return true; // Try once more to read any remaining data
                        }
                    }
                    else if (ret == 0)
                    {
                        continue; // Timeout, check cancellation and retry
                    }
                    else
                    {
                        int error = Marshal.GetLastPInvokeError();
                        if (error != LibC.EINTR)
                        {
                            return false; // Fatal error
                        }
                    }

                } while (!cancellationToken.IsCancellationRequested);

                return false; // Cancelled
            }, cancellationToken);
        }

        /// <summary>
        /// Copies client bytes to fd until the client stream returns 0. Each chunk is written in a
        /// loop because write may accept fewer bytes than asked: with 100 bytes read and 60
        /// accepted, offset becomes 60 and the next call writes the other 40 from buffer[60].
        /// Exceptions, cancellation included, are logged and not rethrown.
        /// </summary>
        public async Task CopyInputToFd(Stream clientStream, int fd, CancellationToken cancellationToken = default)
        {
            try
            {
                byte[] buffer = new byte[4096];

                while (true)
                {
                    int read = await clientStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                    if (read == 0)
                    {
                        break;
                    }
                    int offset = 0;
                    while(offset < read)
                    {
                        int written = LibC.write(fd, ref buffer[offset], read - offset);
                        if (written < 0)
                        {
                            int error = Marshal.GetLastPInvokeError();
                            // EINTR retries at the same offset; any other error drops the rest of
                            // this chunk, and the loop goes back to reading from the client.
                            if (error != LibC.EINTR)
                            {
                                break;
                            }
                        }
                        else
                        {
                            offset += written;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("CopyInputToFd exception:");
                Log.WriteException(ex);
            }
        }

        private static AutoResetEvent WaitForExit(Process process)
        {
            return new AutoResetEvent(false)
            {
                SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(process.ProcessId, false)
            };
        }
    }
}
