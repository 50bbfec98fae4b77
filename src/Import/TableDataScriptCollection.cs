/*
 * Queues import SQL statements and hands them out in batches, preferring statements that have
 * failed least. Callers take a batch with GetSortedBatch, run it, then call MarkBatchComplete with
 * the returned id; FailStatement raises a statement's error count so it sorts later next time.
 * Executed statements stay in the set but are skipped.
 */
namespace BrareRio.DatabaseVersioning.Library.Import
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal sealed class TableDataScriptCollection
    {
        private readonly Dictionary<int, List<TableDataScript>> m_Batches;

        public TableDataScriptCollection()
        {
            Scripts = new HashSet<TableDataScript>();
            m_Batches = new Dictionary<int, List<TableDataScript>>();
        }

        /// <summary>
        /// The set uses reference equality, so adding the same SQL text twice keeps two separate
        /// scripts.
        /// </summary>
        private HashSet<TableDataScript> Scripts { get; set; }

        public void Add(string sqlStatement)
        {
            Scripts.Add(new TableDataScript(sqlStatement));
        }

        public int Count
        {
            get { return Scripts.Count; }
        }

        public bool AnyUnexecutedStatements()
        {
            return Scripts.Any(Unexecuted);
        }

        public int UnexecutedCount()
        {
            return Scripts.Count(Unexecuted);
        }

        private static bool Unexecuted(TableDataScript script)
        {
            return !script.Executed;
        }

        public List<TableDataScript> GetSortedBatch(int count, out int batchId)
        {
            // Takes the smaller of the requested count and the unexecuted count, e.g. count 10
            // with 4 unexecuted gives 4.
            int scriptCount = (UnexecutedCount() >= count)
                ? count
                : UnexecutedCount();            

            var batch = Scripts.Where(Unexecuted)
                                .OrderBy(script => script.Errors)
                                .Take(scriptCount)
                                .ToList();

            // Batches are never removed, so ids run 0, 1, 2 in call order and stay unique.
            batchId = m_Batches.Count;

            m_Batches.Add(batchId, batch);

            return batch;
        }

        internal void ForEach(Action<TableDataScript> action)
        {
            foreach (var item in Scripts)
            {
                action(item);
            }
        }

        public void MarkBatchComplete(int batchId)
        {
            if (m_Batches.ContainsKey(batchId) == false)
            {
                throw NewMissingBatchException(batchId);
            }

            foreach(var script in m_Batches[batchId])
            {
                script.Executed = true;
            }
        }

        public static Exception NewMissingBatchException(int batchId)
        {
            return new ArgumentException("Unknown batchId, unable to mark batch complete. Aborting.");
        }

        /// <summary>
        /// Only the count changes; the script stays unexecuted and is retried in a later batch.
        /// </summary>
        public void FailStatement(TableDataScript tableDataScript)
        {
            tableDataScript.Errors++;            
        }      
    }
}
