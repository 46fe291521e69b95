using System;

namespace Proxy.Mono.Utility.PrxLog
{
    /// <summary>
    /// Named logger of an assembly. Each entry is one line on standard error with the time, the
    /// level, the logger's name and, for an InstanceLogger, the owning object.
    /// </summary>
    public class Logger
    {
        private string name_;

        public Logger(string name)
        {
            name_ = name;
        }

        public void WriteDebug(string format, params object[] args)
        {
            Write("DEBUG", null, format, args);
        }

        internal void Write(string level, object owner, string format, object[] args)
        {
            // A finished string is written as it is, so braces in it need no escaping.
            string text = args.Length == 0 ? format : String.Format(format, args);
            string source = owner == null ? name_ : String.Format("{0} {1}#{2}", name_, owner.GetType().Name, owner.GetHashCode());
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, level, source, text);
        }
    }
}
