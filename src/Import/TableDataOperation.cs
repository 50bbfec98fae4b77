/*
 * Base for import operations on one table's serialized data: the constructor requires a tracer,
 * database context and table data, all non-null, and keeps them for subclasses. The static helper
 * finds a serialized record matching a given record by primary key values.
 */
namespace BrareRio.DatabaseVersioning.Library.Import
{
    using Configuration;
    using DataAccess.Schema;
    using DataSerialization;
    using Export;
    using System;
    using System.Collections.Generic;
    using Utilities;
    using Utilities.Data;
    using Utilities.Data.Schema;
    using BrareRio.Utilities.Contracts;
    using BrareRio.Utilities.Diagnostics.Tracing;

    internal abstract class TableDataOperation
    {
        protected TableDataOperation(Tracer tracer, DbContext context, TableDataSerializer tableData)
        {
            Require.Arg(nameof(tracer), tracer).NotNull();
            Require.Arg(nameof(context), context).NotNull();
            Require.Arg(nameof(tableData), tableData).NotNull();
            Tracer = tracer;
            Context = context;
            TableData = tableData;
        }

        protected Tracer Tracer { get; private set; }

        protected DbContext Context { get; private set; }

        protected TableDataSerializer TableData { get; private set; }

        /// <summary>
        /// This is a linear scan returning the first match; a table with no primary key columns
        /// makes every record match, so the first record is returned.
        /// </summary>
        protected static bool TryGetRecordByRecord(TableDataSerializer tableData, Table tableSchema, Record record, out Record found)
        {
            found = null;
            foreach (var dataRecord in tableData.Records)
            {                
                if (CompareRecordByPrimaryKeys(tableSchema, dataRecord, record))
                {
                    found = dataRecord;
                    return true;
                }
            }
            return false;
        }

        private static bool CompareRecordByPrimaryKeys(Table tableSchema, Record a, Record b)
        {
            foreach(var pkName in tableSchema.PrimaryKeyColumnNames)
            {
                // A key absent from both records gives null on each side, which string.Equals
                // treats as equal; comparison is ordinal and case-sensitive.
                string aValue = a.GetValueOrDefault(pkName, null);
                string bValue = b.GetValueOrDefault(pkName, null);
                if (!string.Equals(aValue, bValue))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
