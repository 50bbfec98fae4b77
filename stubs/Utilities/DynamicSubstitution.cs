// Stand-in for the maker's utility library (BrareRio.Utilities.Text.DynamicSubstitution): fills
// #Name# placeholders in a template from named values and from [DynamicValue] properties.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace BrareRio.Utilities.Text.DynamicSubstitution
{
    /// <summary>Marks an object whose [DynamicValue] properties can fill a template.</summary>
    public interface IDynamicValueProvider
    {
    }

    /// <summary>Offers a property to templates, under its own name or the given one.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DynamicValueAttribute : Attribute
    {
        public DynamicValueAttribute()
        {
        }

        public DynamicValueAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>A template and the values to put into it; placeholders with no value stay as written.</summary>
    public sealed class Embedding
    {
        private readonly string m_Template;
        private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal Embedding(string template)
        {
            m_Template = template;
        }

        public Embedding Value(string name, object value)
        {
            m_Values[name] = value;
            return this;
        }

        public Embedding From(IDynamicValueProvider provider)
        {
            foreach (PropertyInfo property in provider.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var attribute = property.GetCustomAttribute<DynamicValueAttribute>();
                if (attribute != null)
                    m_Values[attribute.Name ?? property.Name] = property.GetValue(provider);
            }
            return this;
        }

        public void Emit(Action<string> output)
        {
            output(ToString());
        }

        public override string ToString()
        {
            return Regex.Replace(m_Template, "#([^#]+)#", match =>
                m_Values.TryGetValue(match.Groups[1].Value, out object value)
                    ? Convert.ToString(value, CultureInfo.InvariantCulture)
                    : match.Value);
        }

        public static implicit operator string(Embedding embedding)
        {
            return embedding.ToString();
        }
    }

    public static class Embed
    {
        public static Embedding Into(string template)
        {
            return new Embedding(template);
        }
    }

    public static class Resolve
    {
        public static Embedding Within(string template)
        {
            return new Embedding(template);
        }
    }

    public static class EmbedExtensions
    {
        public static Embedding Into(this string template)
        {
            return new Embedding(template);
        }

        public static Embedding Embed(this string template)
        {
            return new Embedding(template);
        }

        public static Embedding Embed(this IDynamicValueProvider provider, string template)
        {
            return new Embedding(template).From(provider);
        }
    }
}
