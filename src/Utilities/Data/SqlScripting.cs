/*
 * Builds SQL Server statement text as strings for drops, table-wide constraint, trigger and index
 * toggles, identity inserts, transaction markers and per-type random values, and pretty-prints SQL
 * through the gudusoft parser; nothing here executes SQL. Two escaping paths are used: the Drop
 * statement methods and FormattedName pass names through DataUtil.EscapeObjectName with a schema,
 * while the table-level helpers put the raw name inside square brackets after EscapeBracketed
 * doubles any closing bracket. Several helpers come in pairs that callers must balance, such as
 * disabling and re-enabling constraints, triggers and indexes, or switching IDENTITY_INSERT on and
 * off.
 */
using System;
using BrareRio.DataAccess;
using BrareRio.DataAccess.Schema;
using BrareRio.Utilities.Contracts;

using GSP = gudusoft.gsqlparser;

namespace BrareRio.DatabaseVersioning.Library.Utilities.Data
{
    internal static class SqlScripting
    {
        /// <summary>
        /// Literal SQL text for NULL and for an empty string, for splicing into generated
        /// statements.
        /// </summary>
        public const string NullLiteral = "NULL";
        public const string EmptyAnsiStringLiteral = "''";

        /// <summary>
        /// The name is escaped against the transaction schema before it follows DROP VIEW; the
        /// other Drop methods below work the same way.
        /// </summary>
        public static string DropViewStatement(this DbContext context, string name)
        {
            name = DataUtil.EscapeObjectName(context.TransactionSchema, name);
            return $"DROP VIEW {name}";
        }

        public static string DropSynonymStatement(this DbContext context, string name)
        {
            name = DataUtil.EscapeObjectName(context.TransactionSchema, name);
            return $"DROP SYNONYM {name}";
        }

        public static string DropProcedureStatement(this DbContext context, string name)
        {
            name = DataUtil.EscapeObjectName(context.TransactionSchema, name);
            return $"DROP PROCEDURE {name}";
        }

        public static string DropFunctionStatement(this DbContext context, string name)
        {
            name = DataUtil.EscapeObjectName(context.TransactionSchema, name);
            return $"DROP FUNCTION {name}";
        }

        /// <summary>
        /// The name appears twice with different escaping: SqlEncode doubles single quotes inside
        /// the N'' literal given to DB_ID, and EscapeBracketed doubles ] inside the bracketed
        /// identifier. SINGLE_USER WITH ROLLBACK IMMEDIATE ends other sessions and rolls back their
        /// work, so DROP DATABASE is not blocked by open connections; when DB_ID returns NULL
        /// nothing runs.
        /// </summary>
        public static string ConditionalDropDatabase(string name)
        {
            return $@"
                    IF DB_ID(N'{SqlHelpers.SqlEncode(name)}') IS NOT NULL
                    BEGIN
                        ALTER DATABASE [{EscapeBracketed(name)}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE
                        DROP DATABASE [{EscapeBracketed(name)}]
                    END
            ";
        }

        public static string DisableTableConstraints(string table)
        {
            return $"ALTER TABLE [{EscapeBracketed(table)}] NOCHECK CONSTRAINT ALL";
        }

        /// <summary>
        /// WITH CHECK CHECK makes SQL Server validate existing rows as the constraints are switched
        /// back on, so a violating row makes this statement fail.
        /// </summary>
        public static string EnableTableConstraints(string table)
        {
            return $"ALTER TABLE [{EscapeBracketed(table)}] WITH CHECK CHECK CONSTRAINT ALL";
        }

        public static string DisableTableTriggers(string table)
        {
            return $"ALTER TABLE [{EscapeBracketed(table)}] DISABLE TRIGGER ALL";
        }

        public static string EnableTableTriggers(string table)
        {
            return $"ALTER TABLE [{EscapeBracketed(table)}] ENABLE TRIGGER ALL";
        }

        public static string DisableTableIndex(string table, string index)
        {
            return $"ALTER INDEX [{EscapeBracketed(index)}] ON [{EscapeBracketed(table)}] DISABLE";
        }

        /// <summary>
        /// SQL Server re-enables a disabled index by rebuilding it; ALTER INDEX has no ENABLE
        /// option.
        /// </summary>
        public static string EnableTableIndex(string table, string index)
        {
            return $"ALTER INDEX [{EscapeBracketed(index)}] ON [{EscapeBracketed(table)}] REBUILD";
        }

        public static string QueryTableReturningZeroRecords(string name)
        {
            return $"SELECT * FROM [{EscapeBracketed(name)}] WHERE 1 = 0";
        }

        /// <summary>
        /// SQL Server allows IDENTITY_INSERT ON for only one table per session at a time, so each
        /// call must be followed by DisableAutoIncrementInsert before another table is switched on.
        /// </summary>
        public static string EnableAutoIncrementInsert(string table)
        {
            return $"SET IDENTITY_INSERT [{EscapeBracketed(table)}] ON";
        }

        public static string DisableAutoIncrementInsert(string table)
        {
            return $"SET IDENTITY_INSERT [{EscapeBracketed(table)}] OFF";
        }

        public static string BeginTransaction()
        {
            return $"BEGIN TRANSACTION";
        }

        public static string CommitTransaction()
        {
            return $"COMMIT TRANSACTION";
        }

        /// <summary>
        /// Returns a T-SQL expression, not a value; the boolean and numeric cases read the column's
        /// current value, so they only work where the column is in scope, such as an UPDATE SET
        /// clause. A type matched by no branch throws NotImplementedException naming both data
        /// types, and a null column fails Require first.
        /// </summary>
        public static string BuildRandomDataStatement(Column column)
        {
            Require.Arg(nameof(column), column).NotNull();
            // The ~ operator flips the bits of the current value, so for a bit column 1 becomes 0
            // and 0 becomes 1.
            if (column.IsBooleanData)
            {
                return "~ " + column.FormattedName();
            }
            if (column.IsCharacterData)
            {
                // quotient is Length / 2 by integer division: for Length 10, CRYPT_GEN_RANDOM(5)
                // yields 5 random bytes, cast to int and then to the column's type with its
                // length.
                long charsWithinOneByte;
                var quotient = Math.DivRem(column.Length, 2, out charsWithinOneByte);
                return $"CAST(CAST(CRYPT_GEN_RANDOM({quotient}) as int) as {column.DatabaseDataType}({column.Length}))";
            }
            if (column.IsCurrencyData)
            {
                return "Round(CAST(25000 + RAND(CHECKSUM(NEWID())) * 5000 AS Money),2)";
            }
            // Subtracting a number from GETDATE() subtracts that many days, here at least 365 and
            // less than 365 + 99 * 365, since RAND returns a value from 0 up to but not including
            // 1.
            if (column.IsDateTimeData)
            {
                return "GETDATE() - ((1 * 365) + RAND(CHECKSUM(NEWID())) * (99 * 365))";
            }
            // Seeding RAND with CHECKSUM(NEWID()) gives a new value per row; scaling by 100000 and
            // casting to INT gives 0 to 99999.
            if (column.IsIntegerData)
            {
                return "CAST(RAND(CHECKSUM(NEWID())) * 100000 AS INT)";
            }
            if (column.IsFixedPointNumericData || column.IsNumericData)
            {
                return $"(({column.FormattedName()}*RAND(CHECKSUM(NEWID())) + (RAND(CHECKSUM(newid())))) )";
            }
            if (column.IsUniqueIdentifierData)
            {
                return "NEWID()";
            }
            var message = "BuildRandomDataStatement Unexpected type : " + column.DatabaseDataType + ":" + column.DataType;
            throw new NotImplementedException(message);
        }

        /// <summary>
        /// Escapes with the column's own DataSourceSchema, so no DbContext is needed.
        /// </summary>
        public static string FormattedName(this Column column)
        {
            return DataUtil.EscapeObjectName(column.DataSourceSchema, column.Name);
        }

        /// <summary>
        /// The formatting options are set on gFmtOpt, a static member reached through the type
        /// path, so they stay in effect for later parser use in the process. Some options are
        /// assigned twice and the later line wins, so Insert_FieldFirstItemInNewline ends up true.
        /// If PrettyPrint returns anything but 0, the input text is returned unchanged instead of
        /// an error.
        /// </summary>
        public static string FormatSql(string inputSql)
        {
            using (var parser = new GSP.TGSqlParser(GSP.TDbVendor.DbVMssql))
            {
                parser.SqlText.Text = inputSql;
                GSP.Units.lzbasetype.gFmtOpt.Select_keywords_alignOption = GSP.TAlignOption.Tab;
                GSP.Units.lzbasetype.gFmtOpt.Insert_Columns_Per_line = 1;
                GSP.Units.lzbasetype.gFmtOpt.case_variable_name = GSP.TCaseOption.NoChange;
                GSP.Units.lzbasetype.gFmtOpt.case_table_name = GSP.TCaseOption.NoChange;
                GSP.Units.lzbasetype.gFmtOpt.case_alias_name = GSP.TCaseOption.NoChange;
                GSP.Units.lzbasetype.gFmtOpt.case_column_name = GSP.TCaseOption.NoChange;
                GSP.Units.lzbasetype.gFmtOpt.case_keywords = GSP.TCaseOption.Upper;
                GSP.Units.lzbasetype.gFmtOpt.case_funcname = GSP.TCaseOption.NoChange;
                GSP.Units.lzbasetype.gFmtOpt.case_datatype = GSP.TCaseOption.Upper;
                GSP.Units.lzbasetype.gFmtOpt.case_quoted_identifier = GSP.TCaseOption.NoChange;
                GSP.Units.lzbasetype.gFmtOpt.case_identifier = GSP.TCaseOption.NoChange;
                GSP.Units.lzbasetype.gFmtOpt.Select_Columnlist_Style = GSP.TAlignStyle.OneItemOneLine;
                GSP.Units.lzbasetype.gFmtOpt.Insert_keywords_alignOption = GSP.TAlignOption.Tab;
                GSP.Units.lzbasetype.gFmtOpt.Insert_Columnlist_Style = GSP.TAlignStyle.OneItemOneLine;
                GSP.Units.lzbasetype.gFmtOpt.Insert_Valuelist_Style = GSP.TAlignStyle.Commands;
                GSP.Units.lzbasetype.gFmtOpt.Insert_FieldFirstItemInNewline = false;
                GSP.Units.lzbasetype.gFmtOpt.Select_fromclause_Style = GSP.TAlignStyle.OneItemOneLine;
                GSP.Units.lzbasetype.gFmtOpt.Select_Orderby_Style = GSP.TAlignStyle.OneItemOneLine;
                GSP.Units.lzbasetype.gFmtOpt.Select_Groupby_Style = GSP.TAlignStyle.OneItemOneLine;
                GSP.Units.lzbasetype.gFmtOpt.LinefeedsComma_option = GSP.TLinefeedsCommaOption.BeforeComma;
                GSP.Units.lzbasetype.gFmtOpt.LinefeedsAndOr_option = GSP.TLinefeedsAndOrOption.BeforeAndOr;
                GSP.Units.lzbasetype.gFmtOpt.Delete_keywords_alignOption = GSP.TAlignOption.Tab;
                GSP.Units.lzbasetype.gFmtOpt.Update_keywords_alignOption = GSP.TAlignOption.Tab;
                GSP.Units.lzbasetype.gFmtOpt.Update_Columnlist_Style = GSP.TAlignStyle.OneItemOneLine;
                GSP.Units.lzbasetype.gFmtOpt.Expression_Align_Style = GSP.TAlignStyle.OneItemOneLine;
                GSP.Units.lzbasetype.gFmtOpt.AlignJoinWithFromKeyword = true;
                GSP.Units.lzbasetype.gFmtOpt.VarAlign_option = GSP.TAlignOption.Tab;
                GSP.Units.lzbasetype.gFmtOpt.Parameters_Style = GSP.TAlignStyle.OneItemOneLine;
                GSP.Units.lzbasetype.gFmtOpt.exec_first_paramater_in_newline = true;
                GSP.Units.lzbasetype.gFmtOpt.Parameters_align_option = GSP.TAlignOption.Tab;
                GSP.Units.lzbasetype.gFmtOpt.Parameters_Comma = GSP.TLinefeedsCommaOption.BeforeComma;
                GSP.Units.lzbasetype.gFmtOpt.Parameters_align_datatype = false;
                GSP.Units.lzbasetype.gFmtOpt.BEStyle_Function_BodyIndent = 0;
                GSP.Units.lzbasetype.gFmtOpt.BEStyle_Function_leftBEOnNewline = true;
                GSP.Units.lzbasetype.gFmtOpt.BEStyle_Function_FirstParamInNewline = true;
                GSP.Units.lzbasetype.gFmtOpt.BEStyle_Block_leftBEIndentSize = 0;
                GSP.Units.lzbasetype.gFmtOpt.Createtable_Fieldlist_Style = GSP.TAlignStyle.OneItemOneLine;
                GSP.Units.lzbasetype.gFmtOpt.Createtable_Fieldlist_Align_option = GSP.TAlignOption.Tab;
                GSP.Units.lzbasetype.gFmtOpt.Createtable_Fieldlist_Comma_option = GSP.TLinefeedsCommaOption.BeforeComma;
                GSP.Units.lzbasetype.gFmtOpt.AndOrUnderWhere = false;
                GSP.Units.lzbasetype.gFmtOpt.AlignAliasInSelectList = true;
                GSP.Units.lzbasetype.gFmtOpt.SelectItemInNewLine = true;
                GSP.Units.lzbasetype.gFmtOpt.IndentLen = 2;
                GSP.Units.lzbasetype.gFmtOpt.CaseWhenThenInSameLine = false;
                GSP.Units.lzbasetype.gFmtOpt.EmptyLines = GSP.TEmptyLinesOption.Keep1Lines;
                GSP.Units.lzbasetype.gFmtOpt.SelectItemInNewLine = true;
                GSP.Units.lzbasetype.gFmtOpt.Select_FromclauseInNewLine = true;
                GSP.Units.lzbasetype.gFmtOpt.Select_FromclauseJoinOnInNewline = true;
                GSP.Units.lzbasetype.gFmtOpt.Select_ListitemInNewLine = true;
                GSP.Units.lzbasetype.gFmtOpt.FromClauseInNewLine = true;
                GSP.Units.lzbasetype.gFmtOpt.GroupByClauseInNewline = true;
                GSP.Units.lzbasetype.gFmtOpt.HavingClauseInNewline = true;
                GSP.Units.lzbasetype.gFmtOpt.Insert_FieldFirstItemInNewline = true;
                GSP.Units.lzbasetype.gFmtOpt.Insert_ValueFirstItemInNewline = true;
                GSP.Units.lzbasetype.gFmtOpt.IntoClauseInNewline = true;
                GSP.Units.lzbasetype.gFmtOpt.OrderByClauseInNewline = true;
                GSP.Units.lzbasetype.gFmtOpt.Update_ValueFirstItemInNewline = true;
                GSP.Units.lzbasetype.gFmtOpt.WhereClauseAlignExpr = false;
                GSP.Units.lzbasetype.gFmtOpt.WhereClauseInNewline = true;
                GSP.Units.lzbasetype.gFmtOpt.UseTab = true;
                GSP.Units.lzbasetype.gFmtOpt.TabSize = 4;

                var parserResult = parser.PrettyPrint();

                return parserResult == 0 ? parser.FormattedSqlText.Text : inputSql;
            }
        }

        /// <summary>
        /// Doubles every ] so the result can sit inside brackets: a]b becomes [a]]b] once wrapped;
        /// a null name stays null and the interpolation writes nothing in its place.
        /// </summary>
        private static string EscapeBracketed(string name)
        {
            return name?.Replace("]", "]]");
        }
    }
}
