/*
 * Recreates the component's functions, procedures, synonyms and views from .sql files kept in
 * per-type folders under the component path. GenerateObjects rebuilds the generator list from
 * those folders, and each file is wrapped in an ObjectGenerator that parses the object's name and
 * definition when it is constructed. If there are no files, it returns without dropping anything.
 * Otherwise objects are dropped, either through the export scripters or one by one by parsed name,
 * depending on the DropObjects setting. Creation then repeats passes over the objects not yet
 * created, so an object whose dependency is made later in a pass succeeds on a retry.
 */
using BrareRio.DataAccess;
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using BrareRio.DatabaseVersioning.Library.Utilities.IO;
using BrareRio.Utilities.Contracts;
using BrareRio.Utilities.Diagnostics.Tracing;
using BrareRio.Utilities.Text.DynamicSubstitution;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrareRio.DatabaseVersioning.Library.Import
{
    internal sealed class ObjectGenerationManager
    {
        private const string Extension = "sql";

        public ObjectGenerationManager(ProjectConfiguration configuration)
        {
            Require.Arg("configuration", configuration).NotNull();

            Configuration = configuration;
        }

        private ProjectConfiguration Configuration { get; set; }

        /// <summary>
        /// Null until GenerateObjects assigns a new list, so each call starts from the files on
        /// disk rather than from an earlier run's generators.
        /// </summary>
        private List<ObjectGenerator> Objects { get; set; }

        public void GenerateObjects(DbContext context)
        {
            Objects = new List<ObjectGenerator>();

            FindObjectsToManage(context);

            // Returning here also skips the drop step, so with no object files nothing is removed
            // from the database even when DropObjects is set.
            if (!Objects.Any())
                return;

            HandleDroppingObjects(context);

            TraceCreatingSqlObjectsMessage();
            using (new TraceContext(Configuration.Tracer))
                CreateObjects();
        }

        private void FindObjectsToManage(DbContext context)
        {
            TraceLoadingObjectsMessage();

            // Order is important. Allows us to drop objects in the correct order and add objects in reverse order.
            var objectTypesToManage = new List<DbObjectType>
                                          {
                                              DbObjectType.Function,
                                              DbObjectType.Procedure,
                                              DbObjectType.Synonym,
                                              DbObjectType.View
                                          };

            // Generators are added in this list's type order, but CreateObjects re-sorts them with
            // its comparer before creating anything.
            objectTypesToManage.ForEach(dbObjectType => GetObjectsByType(context, dbObjectType));
        }

        private void GetObjectsByType(DbContext context, DbObjectType type)
        {
            var expectedFolderName = type.ExpectedFolderName();
            var folderPath = Path.Combine(Configuration.ComponentPath, expectedFolderName);
            // A type whose folder is missing or holds no .sql files contributes no generators and
            // traces no loading message.
            if (!Directory.Exists(folderPath))
                return;

            var files = GetObjectFiles(folderPath);
            if (!files.Any())
                return;

            TraceLoadingObjectsMessage(type.PrettyPluralName());
            // Each ObjectGenerator reads its file in the constructor, so a file whose second line
            // is missing or shorter than two characters throws here, before anything is dropped.
            Objects.AddRange(files.Select(file => new ObjectGenerator(Configuration, context, type, file)));
        }

        private static IList<string> GetObjectFiles(string path)
        {
            var pattern = FileHelpers.GetPatternByExtension(Extension);
            return Directory.GetFiles(path, pattern);
        }

        private void HandleDroppingObjects(DbContext context)
        {
            // When set, DropAll is called on the procedure, function, view and synonym export
            // scripters; otherwise each generator runs its own IF OBJECT_ID(...) drop for the name
            // parsed from its file.
            if (Configuration.ComponentDefinition.Settings.DropObjects)
            {
                TraceDroppingExistingSqlObjects();
                DropAll(context);
            }
            else
            {
                TraceDroppingContainedSqlObjects();
                DropOnlyObjectsContainedWithThisComponent();
            }
        }

        private void DropOnlyObjectsContainedWithThisComponent()
        {
            Objects.ForEach(item => item.DropObject());
        }

        private void DropAll(DbContext context)
        {
            // The scripters run in the order procedures, functions, views, synonyms, all on the
            // same context.
            var scripter = new Export.DatabaseProcedureScripter(Configuration);
            scripter.DropAll(context);

            var funcScripter = new Export.DatabaseFunctionScripter(Configuration);
            funcScripter.DropAll(context);

            var viewScripter = new Export.DatabaseViewsScripter(Configuration);
            viewScripter.DropAll(context);

            var synScripter = new Export.DatabaseSynonymScripter(Configuration);
            synScripter.DropAll(context);
        }

        private void CreateObjects()
        {
            Require.Arg("objects", Objects).NotNull();

            Objects.Sort(new ObjectGeneratorComparerInstallOrder());

            int numberOfFailures;
            bool hasFailures;
            // A pass can never return -1, so the first pass is never mistaken for one that made no
            // progress.
            var lastNumberOfFailures = -1;

            using (new TraceContext(Configuration.Tracer))
                do
                {
                    numberOfFailures = ExecuteCreateScripts();
                    hasFailures = numberOfFailures != 0;
                    // Generators that succeed are skipped afterwards, so the failure count can
                    // only stay the same or fall, and the loop always ends. Example: with six
                    // objects, pass one fails 2, pass two fails 1 and pass three fails 1 again, so
                    // the loop stops with one failure and the exception is thrown.
                    hasFailures = hasFailures && numberOfFailures != lastNumberOfFailures; // Stop once a pass makes no progress.
                    lastNumberOfFailures = numberOfFailures;
                } while (hasFailures);

            if (numberOfFailures == 0)
            {
                TraceCreatedObjectsMessage();
            }
            else
                throw NewFailedToCreateAllSqlObjectsException(Objects);
        }

        private int ExecuteCreateScripts()
        {
            var numberOfFailures = 0;
            // Where is evaluated lazily during the foreach, and each generator's flag is read
            // before its own attempt.
            var items = Objects.Where(generator => !generator.IsSuccessfullyGenerated);
            foreach (var generator in items)
            {
                // TryGenerateObject drops the object again before each create attempt and stores
                // any caught exception, so a retried object is rebuilt from scratch and keeps only
                // its latest error.
                if (generator.TryGenerateObject())
                {
                    TraceSqlObjectNameDebug(generator);
                    continue;
                }

                numberOfFailures++;
            }
            return numberOfFailures;
        }

        private void TraceCreatingSqlObjectsMessage()
        {
            Configuration.Tracer.Message("Creating SQL objects.");
        }

        private void TraceDroppingExistingSqlObjects()
        {
            Configuration.Tracer.Message("Dropping all existing SQL objects.");
        }

        private void TraceDroppingContainedSqlObjects()
        {
            Configuration.Tracer.Message("Dropping existing SQL objects that match objects included with this component.");
        }

        private void TraceLoadingObjectsMessage()
        {
            Embed.Into("Loading objects.").Emit(Configuration.Tracer.Message);
        }

        private void TraceLoadingObjectsMessage(string objectType)
        {
            Embed.Into("Loading #ObjectType#.")
                .Value("ObjectType", objectType)
                .Emit(Configuration.Tracer.Message);
        }

        private void TraceCreatedObjectsMessage()
        {
            // Example: three procedures and two views give one "Created 3 ..." message and one
            // "Created 2 ..." message, one per object type, in the order each type first appears
            // in the sorted list.
            var prettyNames = from itemGroups in Objects.GroupBy(item => item.ObjectType)
                              select new { ObjectTypeName = itemGroups.Key.PrettyPluralName(), TypeCount = itemGroups.Count() };

            foreach (var prettyName in prettyNames)
                Embed.Into("Created #Count# #ObjectType#.")
                    .Value("ObjectType", prettyName.ObjectTypeName)
                    .Value("Count", prettyName.TypeCount)
                    .Emit(Configuration.Tracer.Message);
        }

        private void TraceSqlObjectNameDebug(ObjectGenerator generator)
        {
            Configuration.Tracer.Debug(generator.ObjectName);
        }

        private static AggregateException NewFailedToCreateAllSqlObjectsException(IEnumerable<ObjectGenerator> generators)
        {
            // The aggregate holds one inner exception per object still not created, each being the
            // last error its TryGenerateObject caught.
            var exceptions = generators.Where(generator => !generator.IsSuccessfullyGenerated)
                                       .Select(generator => generator.Exception);

            return new AggregateException("Failed to create all SQL objects.", exceptions);
        }
    }
}
