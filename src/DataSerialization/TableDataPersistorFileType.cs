/*
 * Names the two file formats a table data persistor can use.
 */
namespace BrareRio.DatabaseVersioning.Library.DataSerialization
{
    internal enum TableDataPersistorFileType
        {
        XML,
        JSON
        }
}
