// Stand-in for gudusoft.gsqlparser (a commercial SQL formatter that is not served): parses T-SQL
// with Microsoft.SqlServer.TransactSql.ScriptDom and, on success, generates the script again with
// the options that ScriptDom has (keyword case and indentation). A parse error gives a non-zero
// result and no formatted text.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace gudusoft.gsqlparser
{
    /// <summary>
    /// The library's vendor enum lists many other databases; this stub has only SQL Server.
    /// </summary>
    public enum TDbVendor { DbVMssql }

    public enum TAlignOption { Tab }

    public enum TCaseOption { NoChange, Upper }

    public enum TAlignStyle { OneItemOneLine, Commands }

    public enum TLinefeedsCommaOption { BeforeComma }

    public enum TLinefeedsAndOrOption { BeforeAndOr }

    public enum TEmptyLinesOption { Keep1Lines }

    public sealed class TSqlText
    {
        public string Text { get; set; }
    }

    public sealed class TGSqlParser : IDisposable
    {
        /// <summary>
        /// The vendor argument is ignored here, and parsing always uses ScriptDom's T-SQL grammar;
        /// the library's constructor uses it to choose the SQL dialect.
        /// </summary>
        public TGSqlParser(TDbVendor vendor)
        {
            SqlText = new TSqlText();
            FormattedSqlText = new TSqlText();
        }

        public TSqlText SqlText { get; }

        public TSqlText FormattedSqlText { get; }

        /// <summary>Returns 0 and fills FormattedSqlText when the text parses, else the number of errors.</summary>
        public int PrettyPrint()
        {
            var parser = new TSql160Parser(true);
            TSqlFragment fragment = parser.Parse(new StringReader(SqlText.Text ?? ""), out IList<ParseError> errors);
            if (errors.Count > 0) return errors.Count;

            var options = Units.lzbasetype.gFmtOpt;
            var generator = new Sql160ScriptGenerator(new SqlScriptGeneratorOptions
            {
                KeywordCasing = options.case_keywords == TCaseOption.Upper ? KeywordCasing.Uppercase : KeywordCasing.PascalCase,
                IndentationSize = options.IndentLen
            });
            generator.GenerateScript(fragment, out string script);
            FormattedSqlText.Text = script;
            return 0;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Formatting options; the stand-in applies case_keywords and IndentLen, the rest are kept only.</summary>
    public sealed class TFmtOpt
    {
        public TAlignOption Select_keywords_alignOption, Insert_keywords_alignOption, Delete_keywords_alignOption,
            Update_keywords_alignOption, VarAlign_option, Parameters_align_option, Createtable_Fieldlist_Align_option;
        public TCaseOption case_variable_name, case_table_name, case_alias_name, case_column_name, case_keywords = TCaseOption.Upper,
            case_funcname, case_datatype, case_quoted_identifier, case_identifier;
        public TAlignStyle Select_Columnlist_Style, Insert_Columnlist_Style, Insert_Valuelist_Style, Select_fromclause_Style,
            Select_Orderby_Style, Select_Groupby_Style, Update_Columnlist_Style, Expression_Align_Style, Parameters_Style,
            Createtable_Fieldlist_Style;
        public TLinefeedsCommaOption LinefeedsComma_option, Parameters_Comma, Createtable_Fieldlist_Comma_option;
        public TLinefeedsAndOrOption LinefeedsAndOr_option;
        public TEmptyLinesOption EmptyLines;
        public int Insert_Columns_Per_line, BEStyle_Function_BodyIndent, BEStyle_Block_leftBEIndentSize, IndentLen = 4, TabSize;
        public bool Insert_FieldFirstItemInNewline, AlignJoinWithFromKeyword, exec_first_paramater_in_newline,
            Parameters_align_datatype, BEStyle_Function_leftBEOnNewline, BEStyle_Function_FirstParamInNewline, AndOrUnderWhere,
            AlignAliasInSelectList, SelectItemInNewLine, CaseWhenThenInSameLine, Select_FromclauseInNewLine,
            Select_FromclauseJoinOnInNewline, Select_ListitemInNewLine, FromClauseInNewLine, GroupByClauseInNewline,
            HavingClauseInNewline, Insert_ValueFirstItemInNewline, IntoClauseInNewline, OrderByClauseInNewline,
            Update_ValueFirstItemInNewline, WhereClauseAlignExpr, WhereClauseInNewline, UseTab;
    }
}

namespace gudusoft.gsqlparser.Units
{
    public static class lzbasetype
    {
        public static readonly TFmtOpt gFmtOpt = new TFmtOpt();
    }
}
