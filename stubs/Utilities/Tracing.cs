// Stand-in for the maker's utility library (BrareRio.Utilities.Diagnostics.Tracing): a tracer that
// writes to the console, indented by the trace contexts open around it.
using System;

namespace BrareRio.Utilities.Diagnostics.Tracing
{
    public class Tracer
    {
        internal int Depth { get; set; }

        public void Message(string message)
        {
            Write("", message);
        }

        public void Warn(string message)
        {
            Write("WARNING: ", message);
        }

        public void Debug(string message)
        {
            Write("debug: ", message);
        }

        public void Error(string message)
        {
            Write("ERROR: ", message);
        }

        protected virtual void Write(string level, string message)
        {
            Console.WriteLine(new string(' ', Depth * 2) + level + message);
        }
    }

    /// <summary>Discards everything traced.</summary>
    public sealed class NullTracer : Tracer
    {
        protected override void Write(string level, string message)
        {
        }
    }

    /// <summary>Nests what is traced while it is open one level deeper.</summary>
    public sealed class TraceContext : IDisposable
    {
        private Tracer m_Tracer;

        public TraceContext(Tracer tracer)
        {
            m_Tracer = tracer;
            m_Tracer.Depth++;
        }

        public void Dispose()
        {
            if (m_Tracer == null) return;
            m_Tracer.Depth--;
            m_Tracer = null;
        }
    }
}
