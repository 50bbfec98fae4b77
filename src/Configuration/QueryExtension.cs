/*
 * Resolves a query's text once and stores it in ActiveDefinition: inline Definition first, then
 * the whole DefinitionFile, otherwise an empty string. Every later call returns the stored text.
 */
using System.IO;
using BrareRio.DatabaseVersioning.Configuration;

namespace BrareRio.DatabaseVersioning.Library.Configuration
{
    internal static class QueryExtension
    {
        internal static string GetActiveDefinition(this Query query)
        {
            //If the query already has ActiveDefinition value, return that value
            if (query.ActiveDefinition != null) { return query.ActiveDefinition; }

            if (query.Definition != null) {
                query.ActiveDefinition = query.Definition;
            }
            else if (query.DefinitionFile != null) {
                // The file is read only on the first call, so later edits to it are not picked up.
                using (var reader = new StreamReader(query.DefinitionFile)) {
                    query.ActiveDefinition = reader.ReadToEnd();
                }
            }
            else {
                query.ActiveDefinition = "";
            }
            return query.ActiveDefinition;
        }
    }
}
