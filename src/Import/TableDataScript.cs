/*
 * One SQL statement queued for import, starting unexecuted with zero errors.
 */
namespace BrareRio.DatabaseVersioning.Library.Import
{
    internal sealed class TableDataScript
    {
        public TableDataScript(string sqlStatement)
        {
            SqlStatement = sqlStatement;
            Executed = false;
            Errors = 0;
        }

        public string SqlStatement { get; private set; }

        public bool Executed { get; set; }

        public int Errors { get; set; }
    }
}
