/*
 * Turns an instance's ID into a variable with a caller-chosen name.
 */
using System.Collections.Generic;
using System.Linq;
using BrareRio.DatabaseVersioning.Configuration;

namespace BrareRio.DatabaseVersioning.Library.Configuration
{
    internal static class InstanceExtensions
    {
        /// <summary>
        /// Succeeds only with exactly one parameter, a name the instance's variables do not already
        /// contain, and an InstanceID that is not null or whitespace. For example, parameters
        /// ["Env"] with InstanceID "A1" yield a variable Env with value A1.
        /// </summary>
        public static bool TryConvertInstanceIDToVariable(this Instance instance, IList<string> parameters, out Variable variable)
        {
            if (parameters.Count != 1)
            {
                variable = null;
                return false;
            }

            string variableName = parameters.First();
            if (instance.Variables.Contains(variableName))
            {
                variable = null;
                return false;
            }

            if (string.IsNullOrWhiteSpace(instance.InstanceID))
            {
                variable = null;
                return false;
            }

            variable = new Variable(parameters.First(), instance.InstanceID);
            return true;
        }
    }
}
