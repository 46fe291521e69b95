// Stand-in for macOS's Foundation framework, which is not on Linux: only the members that
// PrxPlatformInfoMac.MacComputerName calls. NSTask runs the program for real through
// System.Diagnostics.Process, and its standard output is read back through the NSPipe.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Foundation
{
    public enum NSStringEncoding
    {
        UTF8 = 4
    }

    public class NSError
    {
    }

    public class NSPipe : IDisposable
    {
        internal MemoryStream Buffer = new MemoryStream();

        public NSFileHandle ReadHandle
        {
            get { return new NSFileHandle(Buffer); }
        }

        public void Dispose()
        {
            Buffer.Dispose();
        }
    }

    public class NSFileHandle : IDisposable
    {
        private MemoryStream buffer_;

        internal NSFileHandle(MemoryStream buffer)
        {
            buffer_ = buffer;
        }

        public NSData ReadToEnd(out NSError error)
        {
            error = null;
            return new NSData(buffer_.ToArray());
        }

        public void Dispose()
        {
        }
    }

    public class NSData : IDisposable
    {
        private byte[] bytes_;

        internal NSData(byte[] bytes)
        {
            bytes_ = bytes;
        }

        public string ToString(NSStringEncoding encoding)
        {
            // The encoding is ignored and the bytes are always read as UTF-8, unlike Foundation,
            // which decodes with the encoding given.
            return Encoding.UTF8.GetString(bytes_);
        }

        public void Dispose()
        {
        }
    }

    public class NSTask : IDisposable
    {
        private Process process_;

        public string LaunchPath { get; set; }
        public string[] Arguments { get; set; }
        public NSPipe StandardOutput { get; set; }

        public void Launch()
        {
            var startInfo = new ProcessStartInfo(LaunchPath) { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var argument in Arguments)
                startInfo.ArgumentList.Add(argument);
            process_ = Process.Start(startInfo);
        }

        public void WaitUntilExit()
        {
            // Output reaches the pipe only here, unlike Foundation, where it arrives while the
            // task runs.
            process_.StandardOutput.BaseStream.CopyTo(StandardOutput.Buffer);
            process_.WaitForExit();
        }

        public void Dispose()
        {
            process_?.Dispose();
        }
    }
}
