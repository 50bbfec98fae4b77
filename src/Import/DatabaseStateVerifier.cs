/*
 * Checks that the target database's indexes, constraints and triggers are enabled, turns on any
 * that are not, and reports whether that worked. Verify opens one context and runs three separate
 * passes: indexes, then constraints, then triggers. A failure in one pass still lets the later
 * passes run, and the result is true only when all three succeed. Within a pass, each disabled
 * item is traced as a warning before the attempt to enable it. The first item that cannot be
 * enabled is traced as an error and ends that pass, leaving any later disabled items in that pass
 * untouched.
 */
using System;
using System.Collections.Generic;

using BrareRio.DataAccess.Schema;
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using BrareRio.DatabaseVersioning.Library.Utilities.Data.Schema;
using BrareRio.Utilities.Diagnostics.Tracing;
using BrareRio.Utilities.Text.DynamicSubstitution;
using Index = BrareRio.DataAccess.Schema.Index;

namespace BrareRio.DatabaseVersioning.Library.Import
{
    internal sealed class DatabaseStateVerifier
    {
        /// <summary>
        /// Supplies both the target database connection and the tracer for all messages.
        /// </summary>
        private readonly ProjectConfiguration Configuration;

        public DatabaseStateVerifier(ProjectConfiguration configuration)
        {
            this.Configuration = configuration;
        }

        public bool Verify()
        {
            TraceVerifyingDatabaseStateMessage();

            bool result = true;
            using (new TraceContext(this.Configuration.Tracer))
            {
                using (DbContext context = this.Configuration.CreateDbContext())
                {
                    // Each result is checked on its own rather than joined with &&, so a failing
                    // pass does not skip the passes after it.
                    if (!TryEnableIndexes(context))
                    {
                        result = false;
                    }

                    if (!TryEnableAllConstraints(context))
                    {
                        result = false;
                    }

                    if (!TryEnableTriggers(context))
                    {
                        result = false;
                    }
                }
            }

            return result;
        }

        private bool TryEnableAllConstraints(DbContext context)
        {
            // Here && does short-circuit. If a unique constraint cannot be enabled, foreign key
            // and check constraints are not attempted, and a foreign key failure in turn skips
            // check constraints.
            if (TryEnableUniqueConstraints(context) && TryEnableForeignKeyConstraints(context) && TryEnableCheckConstraints(context))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private bool TryEnableUniqueConstraints(DbContext context)
        {
            IEnumerable<UniqueKey> constraints = context.GetUniqueConstraints();
            return TryEnableConstraints(context, constraints);
        }

        private bool TryEnableForeignKeyConstraints(DbContext context)
        {
            IEnumerable<ForeignKey> constraints = context.GetForeignKeyConstraints();
            return TryEnableConstraints(context, constraints);
        }

        private bool TryEnableCheckConstraints(DbContext context)
        {
            IEnumerable<Check> constraints = context.GetCheckConstraints();
            return TryEnableConstraints(context, constraints);
        }

        /// <summary>
        /// Constraint supplies Name and TableName for the traces, and IDisableable supplies the
        /// Enabled flag. Only items whose Enabled is false are touched.
        /// </summary>
        private bool TryEnableConstraints<T>(DbContext context, IEnumerable<T> constraints)
            where T : Constraint, IDisableable
        {
            foreach (T constraint in constraints)
            {
                if (constraint.Enabled)
                {
                    continue;
                }

                TraceDisabledConstraintWarning(constraint);
                try
                {
                    context.EnableConstraint(constraint);
                }
                catch
                {
                    TraceFailureEnablingConstraintError(constraint);
                    return false;
                }
            }

            return true;
        }

        private bool TryEnableTriggers(DbContext context)
        {
            IEnumerable<Trigger> triggers = context.GetTriggers();
            foreach (Trigger trigger in triggers)
            {
                // Triggers that are already enabled are skipped. The first trigger that fails to
                // enable ends the pass with false.
                if (trigger.Enabled) { continue; }

                TraceDisabledTriggerWarning(trigger);
                try
                {
                    context.EnableTrigger(trigger);
                }
                catch
                {
                    TraceFailureEnablingTriggerError(trigger);
                    return false;
                }
            }

            return true;
        }

        private bool TryEnableIndexes(DbContext context)
        {
            IEnumerable<Index> indexes = context.GetIndexes();
            foreach (Index index in indexes)
            {
                // Indexes that are already enabled are skipped. The first index that fails to
                // enable ends the pass with false.
                if (index.Enabled) { continue; }

                TraceDisabledIndexWarning(index);
                try
                {
                    context.EnableIndex(index);
                }
                catch
                {
                    TraceFailureEnablingIndexError(index);
                    return false;
                }
            }

            return true;
        }

        private void TraceVerifyingDatabaseStateMessage()
        {
            const string Message = "Verifying database state.";

            this.Configuration.Tracer.Message(Message);
        }

        private void TraceDisabledConstraintWarning(Constraint constraint)
        {
            Embed.Into(
                "Encountered disabled or untrusted constraint '#ConstraintName#' on table '#TableName#'.")
                .Value("ConstraintName", constraint.Name)
                .Value("TableName", constraint.TableName)
                .Emit(Configuration.Tracer.Warn);
        }

        private void TraceFailureEnablingConstraintError(Constraint constraint)
        {
            Embed.Into(
                "Failed to enable constraint '#ConstraintName#' on table '#TableName#'.")
                .Value("ConstraintName", constraint.Name)
                .Value("TableName", constraint.TableName)
                .Emit(Configuration.Tracer.Error);
        }

        private void TraceDisabledTriggerWarning(Trigger trigger)
        {
            Embed.Into(
                "Encountered disabled trigger '#TriggerName#' on table '#TableName#'.")
                .Value("TriggerName", trigger.Name)
                .Value("TableName", trigger.TableName)
                .Emit(Configuration.Tracer.Warn);
        }

        private void TraceFailureEnablingTriggerError(Trigger trigger)
        {
            Embed.Into(
                "Failed to enable trigger '#TriggerName#' on table '#TableName#'.")
                .Value("TriggerName", trigger.Name)
                .Value("TableName", trigger.TableName)
                .Emit(Configuration.Tracer.Error);
        }

        private void TraceDisabledIndexWarning(Index index)
        {
            Embed.Into(
                "Encountered disabled index '#IndexName#' on table '#TableName#'.")
                .Value("IndexName", index.Name)
                .Value("TableName", index.TableName)
                .Emit(Configuration.Tracer.Warn);
        }

        private void TraceFailureEnablingIndexError(Index index)
        {
            Embed.Into(
                "Failed to enable index '#IndexName#' on table '#TableName#'.")
                .Value("IndexName", index.Name)
                .Value("TableName", index.TableName)
                .Emit(Configuration.Tracer.Error);
        }
    }
}
