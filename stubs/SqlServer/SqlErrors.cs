// Stand-in for SQL Server: raises errors as System.Data.SqlClient.SqlException with SQL Server's
// error numbers, so that callers that look at SqlException.Number see what a server would send.
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace BrareRio.StandIns.SqlServer
{
    internal static class SqlErrors
    {
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// SqlException has no public constructor; the client builds one from a collection of
        /// errors, and so does this, through the same internal members.
        /// </summary>
        public static Exception Create(int number, string message)
        {
            try
            {
                ConstructorInfo errorConstructor = typeof(SqlError).GetConstructors(Hidden)
                    .OrderByDescending(c => c.GetParameters().Length).First();
                object[] arguments = errorConstructor.GetParameters().Select(p => ArgumentFor(p, number, message)).ToArray();
                var error = (SqlError)errorConstructor.Invoke(arguments);
                var errors = (SqlErrorCollection)Activator.CreateInstance(typeof(SqlErrorCollection), true);
                typeof(SqlErrorCollection).GetMethod("Add", Hidden).Invoke(errors, new object[] { error });
                MethodInfo create = typeof(SqlException).GetMethods(Hidden)
                    .First(m => m.Name == "CreateException" && m.GetParameters().Length == 2
                                && m.GetParameters()[1].ParameterType == typeof(string));
                return (Exception)create.Invoke(null, new object[] { errors, "16.00.0000" });
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is TargetInvocationException || ex is ArgumentException)
            {
                return new InvalidOperationException($"SQL error {number}: {message}");
            }
        }

        private static object ArgumentFor(ParameterInfo parameter, int number, string message)
        {
            switch (parameter.Name)
            {
                case "infoNumber": return number;
                case "errorState": return (byte)1;
                case "errorClass": return (byte)16;
                case "server": return "stand-in";
                case "errorMessage": return message;
                case "procedure": return "";
                default:
                    return parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
            }
        }
    }
}
