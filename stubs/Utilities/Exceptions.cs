// Stand-in for the maker's utility library (BrareRio.Utilities.Exceptions): builds exceptions with
// a message, data entries and an inner exception, as the library's callers use it.
using System;
using System.Collections.Generic;

namespace BrareRio.Utilities.Exceptions
{
    public static class Throwable
    {
        public static ThrowableBuilder For(string message)
        {
            return new ThrowableBuilder(message);
        }
    }

    public sealed class ThrowableBuilder
    {
        private readonly string m_Message;
        private readonly List<KeyValuePair<string, object>> m_Data = new List<KeyValuePair<string, object>>();
        private Exception m_Inner;

        internal ThrowableBuilder(string message)
        {
            m_Message = message;
        }

        public ThrowableBuilder Add(string key, object value)
        {
            m_Data.Add(new KeyValuePair<string, object>(key, value));
            return this;
        }

        public ThrowableBuilder Wrap(Exception inner)
        {
            m_Inner = inner;
            return this;
        }

        public TException As<TException>() where TException : Exception
        {
            var exception = (TException)(m_Inner == null
                ? Activator.CreateInstance(typeof(TException), m_Message)
                : Activator.CreateInstance(typeof(TException), m_Message, m_Inner));
            foreach (var item in m_Data)
                exception.Data[item.Key] = item.Value;
            return exception;
        }

        public InvalidOperationException AsInvalidOperationException()
        {
            return As<InvalidOperationException>();
        }

        public KeyNotFoundException AsKeyNotFoundException()
        {
            return As<KeyNotFoundException>();
        }
    }

    /// <summary>Aliased by ResourceLocator.cs; none of its members is called there.</summary>
    public static class Extensions
    {
    }
}
