/*
 * Wraps the schema held in a DbContext's TransactionSchema and the operations of its DataService,
 * so callers can list views, synonyms, procedures, functions, constraints, indexes and triggers,
 * and re-enable disabled constraints and indexes. Views, procedures and functions are fetched in
 * two steps: names are read first, then each object is looked up by name and collected into a
 * list, whereas the other getters return the schema's result directly. The bulk Enable methods
 * read the full set, keep only items whose Enabled flag is false and hand each one to DataService,
 * so items already enabled are not sent again.
 */
using System.Collections.Generic;
using System.Linq;
using BrareRio.DataAccess;
using BrareRio.DataAccess.Schema;

namespace BrareRio.DatabaseVersioning.Library.Utilities.Data.Schema
{
    internal static class DbContextExtensions
    {
        #region View Extensions

        /// <summary>
        /// Makes one schema lookup per view name and materializes the results, so the returned list
        /// is fixed when the method returns; views come back as Table objects.
        /// </summary>
        public static IEnumerable<Table> GetViews(this DbContext context)
        {
            var result = new List<Table>();
            foreach (var viewName in GetViewNames(context))
            {
                result.Add(context.TransactionSchema.GetViewByName(viewName));
            }
            return result;
        }

        public static IEnumerable<string> GetViewNames(this DbContext context)
        {
            return context.TransactionSchema.GetViewNames();
        }

        #endregion View Extensions

        #region Synonym Extensions

        /// <summary>
        /// Returns the schema's enumerable unchanged; unlike GetViews there is no per-name lookup.
        /// </summary>
        public static IEnumerable<Synonym> GetSynonyms(this DbContext context)
        {
            return context.TransactionSchema.FindSynonyms();
        }

        public static IEnumerable<string> GetSynonymNames(this DbContext context)
        {
            return context.TransactionSchema.FindSynonymNames();
        }

        #endregion Synonym Extensions

        #region Procedure Extensions

        public static IEnumerable<Procedure> GetProcedures(this DbContext context)
        {
            var result = new List<Procedure>();
            foreach (var procedureName in GetProcedureNames(context))
            {
                result.Add(context.TransactionSchema.GetProcedureByName(procedureName));
            }
            return result;
        }

        public static IEnumerable<string> GetProcedureNames(this DbContext context)
        {
            return context.TransactionSchema.GetProcedureNames();
        }

        #endregion Procedure Extensions

        #region Function Extensions

        public static IEnumerable<Function> GetFunctions(this DbContext context)
        {
            var result = new List<Function>();
            foreach (var functionName in GetFunctionNames(context))
            {
                result.Add(context.TransactionSchema.GetFunctionByName(functionName));
            }
            return result;
        }

        public static IEnumerable<string> GetFunctionNames(this DbContext context)
        {
            return context.TransactionSchema.GetFunctionNames();
        }

        #endregion Function Extensions

        #region Constraint Extensions

        public static IEnumerable<ForeignKey> GetForeignKeyConstraints(this DbContext context)
        {
            return context.TransactionSchema.FindForeignKeys();
        }

        public static IEnumerable<Check> GetCheckConstraints(this DbContext context)
        {
            return context.TransactionSchema.FindChecks();
        }

        public static IEnumerable<UniqueKey> GetUniqueConstraints(this DbContext context)
        {
            return context.TransactionSchema.FindUniqueKeys();
        }

        /// <summary>
        /// The Where filter is lazy, so each Enabled flag is read as EnableConstraints enumerates,
        /// one constraint at a time.
        /// </summary>
        public static void EnableForeignKeyConstraints(this DbContext context)
        {
            var constraints = GetForeignKeyConstraints(context);
            context.EnableConstraints(constraints.Where(c => !c.Enabled));
        }

        public static void EnableUniqueKeyConstraints(this DbContext context)
        {
            var constraints = GetUniqueConstraints(context);
            context.EnableConstraints(constraints.Where(c => !c.Enabled));
        }

        public static void EnableCheckConstraints(this DbContext context)
        {
            var constraints = GetCheckConstraints(context);
            context.EnableConstraints(constraints.Where(c => !c.Enabled));
        }

        /// <summary>
        /// The generic constraint T : Constraint, IDisableable lets foreign, unique and check keys
        /// share this loop; an empty sequence does nothing.
        /// </summary>
        public static void EnableConstraints<T>(this DbContext context, IEnumerable<T> constraints) where T : Constraint, IDisableable
        {
            foreach (var constraint in constraints)
            {
                context.EnableConstraint(constraint);
            }
        }

        public static void EnableConstraint<T>(this DbContext context, T constraint) where T : Constraint, IDisableable
        {
            context.DataService.EnableConstraint(constraint);
        }

        #endregion Constraint Extensions

        #region Index Extensions

        /// <summary>
        /// Returns the Index objects the transaction schema lists for the given table name.
        /// </summary>
        public static IEnumerable<Index> GetIndexNamesByTable(this DbContext context, string table)
        {
            return context.TransactionSchema.GetIndexesByTableName(table);
        }

        public static IEnumerable<Index> GetIndexes(this DbContext context)
        {
            return context.TransactionSchema.FindIndexes();
        }

        /// <summary>
        /// Passes only the indexes whose Enabled flag is false to the private overload below, which
        /// sends each to DataService.EnableIndex, the same call EnableIndex makes for one index.
        /// </summary>
        public static void EnableIndexes(this DbContext context)
        {
            var indexes = GetIndexes(context);
            context.EnableIndexes(indexes.Where(i => !i.Enabled));
        }

        private static void EnableIndexes(this DbContext context, IEnumerable<Index> indexes)
        {
            foreach (var index in indexes)
            {
                context.DataService.EnableIndex(index);
            }
        }

        public static void EnableIndex(this DbContext context, Index index)
        {
            context.DataService.EnableIndex(index);
        }

        #endregion Index Extensions

        #region Trigger Extensions

        public static IEnumerable<Trigger> GetTriggers(this DbContext context)
        {
            return context.TransactionSchema.FindTriggers();
        }

        /// <summary>
        /// Triggers are enabled one at a time here; there is no bulk method filtering on an Enabled
        /// flag as there is for constraints and indexes.
        /// </summary>
        public static void EnableTrigger(this DbContext context, Trigger trigger)
        {
            context.DataService.EnableTrigger(trigger);
        }

        #endregion Trigger Extensions
    }
}
