/*
 * Wraps a Logger for one object, so that each INFO or ERROR entry names the owner's type and hash
 * code.
 */
using System;

namespace Proxy.Mono.Utility.PrxLog
{
    /// <summary>
    /// Writes through an assembly's Logger; its entries carry the owning object.
    /// </summary>
    public class InstanceLogger
    {
        private Logger logger_;
        private object owner_;

        public InstanceLogger(Logger logger, object owner)
        {
            logger_ = logger;
            owner_ = owner;
        }

        public void WriteInfo(string format, params object[] args)
        {
            logger_.Write("INFO", owner_, format, args);
        }

        public void WriteError(string format, params object[] args)
        {
            logger_.Write("ERROR", owner_, format, args);
        }

        public void WriteException(Exception e)
        {
            // With no arguments, Logger.Write prints the exception text as it is, so braces in
            // that text do not break String.Format.
            logger_.Write("ERROR", owner_, e.ToString(), new object[0]);
        }
    }
}
