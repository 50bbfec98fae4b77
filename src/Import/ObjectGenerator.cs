using BrareRio.DataAccess;
using BrareRio.DatabaseVersioning.Library.Configuration;
using BrareRio.DatabaseVersioning.Library.Utilities.Data;
using BrareRio.Utilities.Contracts;
using System;
using System.IO;

namespace BrareRio.DatabaseVersioning.Library.Import
{
    /// <summary>
    /// Holds one object script and its name, built from the file, together with a drop statement
    /// guarded by OBJECT_ID.
    /// </summary>
    internal sealed class ObjectGenerator
    {
        private bool m_IsSuccessfullyGenerated;
        private string m_ObjectName = "";
        private readonly DbObjectType m_ObjectType;
        private string m_ObjectDefinition = "";
        private string m_ObjectDropStatement = "";

        public ObjectGenerator(ProjectConfiguration configuration, DbContext context, DbObjectType objectType, string objectPath)
        {
            Require.Arg("configuration", configuration).NotNull();

            Configuration = configuration;
            m_ObjectType = objectType;
            Context = context;

            ParseFile(objectPath);
        }

        private ProjectConfiguration Configuration { get; set; }

        private DbContext Context { get; set; }

        /// <summary>
        /// This holds the error from the most recent failed create attempt, and a later success
        /// does not clear it.
        /// </summary>
        public Exception Exception { get; private set; }

        public bool IsSuccessfullyGenerated
        {
            get { return m_IsSuccessfullyGenerated; }
        }

        public string ObjectName
        {
            get { return m_ObjectName; }
        }

        public DbObjectType ObjectType
        {
            get { return m_ObjectType; }
        }

        public void DropObject()
        {
            ExecuteDrop();
        }

        /// <summary>
        /// Attempts to create a database object as defined by its declaration. If the object
        /// already exists, it is dropped first and then created again.
        /// </summary>
        public bool TryGenerateObject()
        {
            // Already executed, so no need to try again.
            if (m_IsSuccessfullyGenerated)
            {
                return true;
            }

            var objectExecutedSuccessfully = false;

            // We do not own this object if it is already in the database.
            // Normally, these objects are dropped prior to executing
            // this method.
            ExecuteDrop();

            // Object is not in the database, so try to create it
            try
            {
                ExecuteCreate();
                m_IsSuccessfullyGenerated = true;
                objectExecutedSuccessfully = true;
            }
            catch (Exception ex)
            {
                Exception = ex;
            }

            return objectExecutedSuccessfully;
        }

        private void ExecuteDrop()
        {
            Context.Execute(m_ObjectDropStatement);
        }

        private void ExecuteCreate()
        {
            Context.Execute(m_ObjectDefinition);
        }

        // Reads an external file and stores the object name and 
        // the object definition.
        private void ParseFile(string path)
        {
            using (var objectDefinitionReader = new StreamReader(path))
            {
                // Skip the first line of the description.
                objectDefinitionReader.ReadLine();

                // Second line is: 
                //    --Schema.ObjectName

                // So we need to strip off the comment designation.
                var objectName = objectDefinitionReader.ReadLine();
                // The second line must begin with exactly two characters, such as "--", followed
                // by Schema.ObjectName with no space. A file with fewer than two lines fails here.
                objectName = objectName.Substring(2);

                m_ObjectName = objectName;

                // First read it all in:
                var objectDefinition = objectDefinitionReader.ReadToEnd();

                // Do substitutions for default schema and database.
                objectDefinition = PerformRuntimeSubstitutions(objectDefinition);

                m_ObjectDefinition = objectDefinition;
                m_ObjectDropStatement = GenerateDropScript();
            }
        }

        private string GenerateDropScript()
        {
            var dropStatement = GetDropStatement();
            // OBJECT_ID with the name taken from the file makes the drop a no-op when the object
            // does not exist. A quote in the name would break this statement.
            return string.Format("IF OBJECT_ID('{0}') IS NOT NULL {1}", m_ObjectName, dropStatement);
        }

        private string GetDropStatement()
        {
            switch (m_ObjectType)
            {
                case DbObjectType.View:
                    return Context.DropViewStatement(m_ObjectName);

                case DbObjectType.Procedure:
                    return Context.DropProcedureStatement(m_ObjectName);

                case DbObjectType.Synonym:
                    return Context.DropSynonymStatement(m_ObjectName);

                // Every type other than view, procedure or synonym is dropped as a function.
                default:
                    return Context.DropFunctionStatement(m_ObjectName);
            }
        }

        private string PerformRuntimeSubstitutions(string script)
        {
            script = ProjectConfigQueries.SubstituteDatabaseNames(script, Configuration.ConnectionToUse, Configuration.SystemConnection);
            return script;
        }
    }
}
