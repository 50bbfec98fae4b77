using System;

namespace BrareRio.DatabaseVersioning.Library.AssemblyInfo
{
    public sealed class AssemblyRevisionInfo
    {
        public const  string  AssemblyFileVersion    = "7.1.2.0";

        public const string    AssemblyReleaseDate     = "2020/01/14 14:03:13";

        public const  string  AssemblyCopyright      = "Copyright © 2020";

        // Options are "DEBUG", "QA", "UAT" or "RELEASE".
        public  const string  AssemblyConfiguration  = "DEBUG";

        private static readonly DateTime m_ReleaseDate;

        static AssemblyRevisionInfo()
        {
            // The fixed positions assume a "yyyy/MM/dd ..." layout (characters 0-3, 5-6 and 8-9),
            // and the time part is dropped, so ReleaseDate is at midnight.
            string year = AssemblyReleaseDate.Substring(0, 4);
            string month = AssemblyReleaseDate.Substring(5, 2);
            string day = AssemblyReleaseDate.Substring(8, 2);
            m_ReleaseDate = new DateTime(int.Parse(year), int.Parse(month), int.Parse(day));
        }

        public static string FileVersion => AssemblyFileVersion;

        public static DateTime ReleaseDate => m_ReleaseDate;
    }
}
