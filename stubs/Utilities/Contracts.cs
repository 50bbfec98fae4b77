// Stand-in for the maker's utility library (BrareRio.Utilities.Contracts): argument checks that the
// library calls, written from its callers.
using System;
using BrareRio.Utilities.Contracts.Types;

namespace BrareRio.Utilities.Contracts
{
    public static class Require
    {
        public static Argument<T> Arg<T>(string name, T value)
        {
            return new Argument<T>(name, value);
        }
    }

    /// <summary>An argument under check; each check throws or returns the argument for the next one.</summary>
    public sealed class Argument<T>
    {
        internal Argument(string name, T value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public T Value { get; }

        public Argument<T> NotNull()
        {
            if (Value == null) throw new ArgumentNullException(Name);
            return this;
        }

        public Argument<T> Condition(bool condition)
        {
            if (!condition) throw new ArgumentException("The argument does not meet its condition.", Name);
            return this;
        }

        public EnumArgument<T> Enum()
        {
            return new EnumArgument<T>(this);
        }
    }

    public static class ArgumentExtensions
    {
        public static Argument<string> NotNullOrEmpty(this Argument<string> argument)
        {
            if (argument.Value == null) throw new ArgumentNullException(argument.Name);
            if (argument.Value.Length == 0) throw new ArgumentException("The argument is empty.", argument.Name);
            return argument;
        }

        public static T NotNull<T>(this T value, string name) where T : class
        {
            Require.Arg(name, value).NotNull();
            return value;
        }

        public static Argument<string> NotNullOrEmpty(this string value, string name)
        {
            return Require.Arg(name, value).NotNullOrEmpty();
        }
    }
}

namespace BrareRio.Utilities.Contracts.Types
{
    public sealed class EnumArgument<T>
    {
        private readonly Argument<T> m_Argument;

        internal EnumArgument(Argument<T> argument)
        {
            m_Argument = argument;
        }

        public Argument<T> Defined()
        {
            if (!System.Enum.IsDefined(typeof(T), m_Argument.Value))
                throw new ArgumentOutOfRangeException(m_Argument.Name, m_Argument.Value, "The value is not defined by " + typeof(T).Name + ".");
            return m_Argument;
        }
    }
}

namespace BrareRio.Utilities.Collections
{
    /// <summary>Imported by ProjectConfiguration.cs; none of its members is called there.</summary>
    internal static class CollectionsNamespace
    {
    }
}
