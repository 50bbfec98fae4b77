/*
 * Holds seven groups of generated data-change statements for a table and renders them as one
 * script, in which deletes, inserts and updates run inside a single transaction, with setup
 * statements before it and finalization statements after it. UnexecutedCount and ToString read
 * only five of the groups; the unique-constraint-override and nullable-column groups are stored
 * for callers but appear in neither.
 */
using System.Text;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;

namespace BrareRio.DatabaseVersioning.Library.Import
{
    /// <summary>
    /// Stores the results created when building table data delta scripts.
    /// </summary>
    internal sealed class TableDataDeltaScript
    {
        /// <summary>
        /// Every group starts empty and non-null, and the setters are private, so callers add to
        /// these instances rather than replace them.
        /// </summary>
        public TableDataDeltaScript()
        {
            InitializationStatements = new TableDataScriptCollection();
            FinalizationStatements = new TableDataScriptCollection();
            DeleteStatements = new TableDataScriptCollection();
            InsertStatements = new TableDataScriptCollection();
            UpdateStatements = new TableDataScriptCollection();
            UniqueConstraintOverrideStatements = new TableDataScriptCollection();
            UpdateNullableColumnsBeforeDeleteStatements = new TableDataScriptCollection();
        }

        public TableDataScriptCollection InitializationStatements { get; private set; }

        public TableDataScriptCollection FinalizationStatements { get; private set; }

        public TableDataScriptCollection DeleteStatements { get; private set; }

        public TableDataScriptCollection InsertStatements { get; private set; }

        public TableDataScriptCollection UpdateStatements { get; private set; }

        public TableDataScriptCollection UniqueConstraintOverrideStatements { get; private set; }

        public TableDataScriptCollection UpdateNullableColumnsBeforeDeleteStatements { get; private set; }

        /// <summary>
        /// Sums five groups, so a script whose only pending statements sit in the two groups left
        /// out still reports zero here.
        /// </summary>
        public int UnexecutedCount =>
            InitializationStatements.UnexecutedCount() +
            DeleteStatements.UnexecutedCount() +
            InsertStatements.UnexecutedCount() +
            UpdateStatements.UnexecutedCount() +
            FinalizationStatements.UnexecutedCount();

        public bool HasUnexecutedContent()
        {
            return UnexecutedCount != 0;
        }

        /// <summary>
        /// Order matters: initialization statements come before BEGIN TRANSACTION, deletes precede
        /// inserts, which precede updates, and finalization statements follow COMMIT, outside the
        /// transaction, so a failure there does not roll back the data changes.
        /// </summary>
        public override string ToString()
        {
            var script = new StringBuilder();

            // append "start of transaction"
            InitializationStatements.ForEach(
                s => script.AppendLine(s.SqlStatement));

            // signal start of transaction
            script.AppendLine();
            script.AppendLine(SqlScripting.BeginTransaction());
            script.AppendLine();

            // append "data changes"
            DeleteStatements.ForEach(
                s => script.AppendLine(s.SqlStatement));
            InsertStatements.ForEach(
                s => script.AppendLine(s.SqlStatement));
            UpdateStatements.ForEach(
                s => script.AppendLine(s.SqlStatement));

            // signal end of transaction
            script.AppendLine();
            script.AppendLine(SqlScripting.CommitTransaction());
            script.AppendLine();

            // append "post-commit operations"
            FinalizationStatements.ForEach(
                s => script.AppendLine(s.SqlStatement));

            return script.ToString();
        }
    }
}
