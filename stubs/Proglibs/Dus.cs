// Stand-in for the host's diagnostics library: trace lines go to standard error; a failed
// assert, a fatal report or a fatal exception prints a line starting FATAL and returns.
using System;

namespace Ixvera.Proglibs.Dus
{
    public static class Dus
    {
        public enum SDSCat
        {
            ACCOUNTING,
            COUPLING,
            CTLRSVC,
            PCFWFatal
        }

        public static void Trace1(string message = "", string category = null)
        {
            Write("TRACE1", message);
        }

        public static void Trace2(string message = "", string category = null)
        {
            Write("TRACE2", message);
        }

        public static void Trace3(string message = "", string category = null)
        {
            Write("TRACE3", message);
        }

        public static void Assert(bool condition, string message = "", string category = null)
        {
            if (!condition)
            {
                Write("FATAL assert failed:", message);
            }
        }

        public static void Assert(bool condition, string message, SDSCat category)
        {
            Assert(condition, message);
        }

        public static void Fatal(string message)
        {
            Write("FATAL", message);
        }

        public static void FatalException(Exception exception, string category = null)
        {
            Write("FATAL exception:", exception.ToString());
        }

        public static void NonFatalException(Exception exception)
        {
            Write("EXCEPTION", exception.ToString());
        }

        private static void Write(string level, string message)
        {
            Console.Error.WriteLine("{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, level, message);
        }
    }
}
