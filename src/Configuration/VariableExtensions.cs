/*
 * Looks up project variables by name through Matches. It offers a throwing lookup, a presence
 * test, and a filter for parameters that no variable matches.
 */
using BrareRio.DatabaseVersioning.Configuration;
using BrareRio.Utilities.Exceptions;
using BrareRio.Utilities.Text;
using System.Collections.Generic;
using System.Linq;

namespace BrareRio.DatabaseVersioning.Library.Configuration
{
    internal static class VariableExtensions
    {
        /// <summary>
        /// Returns the first match in enumeration order; later variables whose names also match are
        /// ignored.
        /// </summary>
        public static bool TryGet(this IEnumerable<Variable> variables, string name, out Variable variable)
        {
            foreach (Variable candidate in variables)
            {
                if (candidate.Matches(name))
                {
                    variable = candidate;
                    return true;
                }
            }

            variable = null;
            return false;
        }

        public static Variable Get(this IEnumerable<Variable> variables, string name)
        {
            if (variables.TryGet(name, out Variable variable))
                return variable;

            // Puts the requested name in the exception so that the missing variable can be
            // identified.
            throw Throwable
                .For("A variable with the specified name could not be found.")
                .Add("Name", name)
                .AsKeyNotFoundException();
        }


        public static bool Contains(this IEnumerable<Variable> variables, string name) =>
            variables.TryGet(name, out _);

        /// <summary>
        /// Keeps the order and duplicates of the parameters: variables {A} with parameters [A, B,
        /// B] yield [B, B].
        /// </summary>
        public static List<string> Complement(this IEnumerable<Variable> variables, IEnumerable<string> parameters) =>
            parameters
                .Where(parameter => !variables.Any(variable => variable.Matches(parameter)))
                .ToList();

        public static bool Matches(this Variable variable, string name) => variable.Name.EqualsNoCase(name);
    }
}
