// Stand-in for SQL Server: tables, columns, keys, constraints, defaults, indexes, triggers, views,
// procedures, functions and synonyms, created, altered and dropped as T-SQL says.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace BrareRio.StandIns.SqlServer
{
    internal sealed partial class Session
    {
        /// <summary>
        /// Carries out T-SQL that defines schema objects against the in-memory database in Db.
        /// Table changes go through AlterAtomically, which restores the table's columns,
        /// constraints, rows and defaults when a step throws. Views, procedures, functions,
        /// triggers and synonyms are kept only as the text of their statements. Any other statement
        /// raises error 40000.
        /// </summary>
        private void ExecDefinition(TSqlStatement statement)
        {
            switch (statement)
            {
                case CreateTableStatement create:
                    CreateTable(create);
                    break;
                case AlterTableAddTableElementStatement add:
                    AddTableElements(FindTable(add.SchemaObjectName), add.Definition, add.ExistingRowsCheckEnforcement, false);
                    break;
                case AlterTableDropTableElementStatement drop:
                    DropTableElements(FindTable(drop.SchemaObjectName), drop.AlterTableDropTableElements);
                    break;
                case AlterTableConstraintModificationStatement constraints:
                    SwitchConstraints(FindTable(constraints.SchemaObjectName), constraints);
                    break;
                case AlterTableTriggerModificationStatement triggers:
                    SwitchTriggers(FindTable(triggers.SchemaObjectName), triggers.All, triggers.TriggerNames, triggers.TriggerEnforcement == TriggerEnforcement.Enable);
                    break;
                case CreateIndexStatement index:
                    CreateIndex(index);
                    break;
                case AlterIndexStatement alterIndex:
                    AlterIndex(alterIndex);
                    break;
                case ViewStatementBody view:
                    CheckReferences(view.SelectStatement);
                    DefineModule(view, ModuleKinds.View, NameOf(view.SchemaObjectName), null);
                    break;
                case ProcedureStatementBody procedure:
                    DefineModule(procedure, ModuleKinds.Procedure, NameOf(procedure.ProcedureReference.Name), null);
                    break;
                case FunctionStatementBody function:
                    DefineModule(function, ModuleKinds.Function, NameOf(function.Name), null);
                    break;
                case TriggerStatementBody trigger:
                    DefineModule(trigger, ModuleKinds.Trigger, NameOf(trigger.Name), FindTable(trigger.TriggerObject.Name).Name);
                    break;
                case CreateSynonymStatement synonym:
                    DefineModule(synonym, ModuleKinds.Synonym, NameOf(synonym.Name), null);
                    break;
                case DropTableStatement dropTable:
                    foreach (SchemaObjectName name in dropTable.Objects)
                    {
                        TableModel table = Db.FindTable(NameOf(name));
                        if (table == null && dropTable.IsIfExists) continue;
                        // SQL Server refuses to drop a table that a FOREIGN KEY constraint
                        // references (error 3726). This stub drops it anyway and leaves the
                        // referencing constraints in place.
                        Db.Tables.Remove(table ?? throw SqlErrors.Create(3701, $"Cannot drop the table '{NameOf(name)}', because it does not exist or you do not have permission."));
                        Db.Modules.RemoveAll(m => Names.Same(m.Table, table.Name));
                    }
                    break;
                case DropObjectsStatement drop:
                    string kind = statement.GetType().Name.Replace("Drop", "").Replace("Statement", "").ToUpperInvariant();
                    foreach (SchemaObjectName name in drop.Objects)
                    {
                        ModuleModel module = Db.FindModule(NameOf(name), kind);
                        if (module == null && drop.IsIfExists) continue;
                        Db.Modules.Remove(module ?? throw SqlErrors.Create(3701, $"Cannot drop the {kind.ToLowerInvariant()} '{NameOf(name)}', because it does not exist or you do not have permission."));
                    }
                    break;
                default:
                    throw SqlErrors.Create(40000, $"The statement '{Text(statement).Split('\n')[0].Trim()}' is not carried out here.");
            }
        }

        private void CreateTable(CreateTableStatement create)
        {
            string name = NameOf(create.SchemaObjectName);
            if (Db.ObjectExists(name))
                throw SqlErrors.Create(2714, $"There is already an object named '{name}' in the database.");
            var table = new TableModel { Name = name };
            Db.Tables.Add(table);
            try
            {
                AddTableElements(table, create.Definition, ConstraintEnforcement.NotSpecified, true);
            }
            catch
            {
                Db.Tables.Remove(table);
                throw;
            }
        }

        /// <summary>Adds columns and constraints.</summary>
        private void AddTableElements(TableModel table, TableDefinition definition, ConstraintEnforcement existingRows, bool creating)
        {
            AlterAtomically(table, () =>
            {
                foreach (ColumnDefinition columnDefinition in definition.ColumnDefinitions)
                    AddColumn(table, columnDefinition, creating);
                foreach (ConstraintDefinition constraint in definition.TableConstraints)
                    AddConstraint(table, constraint, null, existingRows, creating);
            });
        }

        /// <summary>Makes a change to a table that leaves it as it was when the change fails, as a statement should.</summary>
        private static void AlterAtomically(TableModel table, Action change)
        {
            var columnsBefore = table.Columns.ToList();
            var constraintsBefore = table.Constraints.ToList();
            var rowsBefore = table.Rows.ToList();
            var defaultsBefore = table.Columns.Select(c => (c.DefaultName, c.Default)).ToList();
            try
            {
                change();
            }
            catch
            {
                for (int i = 0; i < defaultsBefore.Count; i++)
                    (columnsBefore[i].DefaultName, columnsBefore[i].Default) = defaultsBefore[i];
                table.Columns = columnsBefore;
                table.Constraints = constraintsBefore;
                table.Rows = rowsBefore;
                throw;
            }
        }

        private void AddColumn(TableModel table, ColumnDefinition definition, bool creating)
        {
            string name = definition.ColumnIdentifier.Value;
            if (table.ColumnIndex(name) >= 0)
                throw SqlErrors.Create(2705, $"Column names in each table must be unique. Column name '{name}' in table '{table.Name}' is specified more than once.");
            var column = new ColumnModel { Name = name };
            SetType(column, definition.DataType);
            if (definition.IdentityOptions != null)
            {
                column.Identity = true;
                column.Nullable = false;
                if (definition.IdentityOptions.IdentitySeed != null)
                    column.IdentitySeed = Convert.ToInt64(Eval(definition.IdentityOptions.IdentitySeed, null));
                if (definition.IdentityOptions.IdentityIncrement != null)
                    column.IdentityIncrement = Convert.ToInt64(Eval(definition.IdentityOptions.IdentityIncrement, null));
            }
            foreach (NullableConstraintDefinition nullable in definition.Constraints.OfType<NullableConstraintDefinition>())
                column.Nullable = nullable.Nullable;

            table.Columns.Add(column);
            if (definition.DefaultConstraint != null)
                SetDefault(table, column, definition.DefaultConstraint);

            // Existing rows get the default where the column cannot hold NULL (or WITH VALUES), else NULL.
            bool fill = column.Default != null && (!column.Nullable || definition.DefaultConstraint.WithValues);
            if (table.Rows.Count > 0 && !column.Nullable && !fill && !column.Identity)
                throw SqlErrors.Create(4901, $"ALTER TABLE only allows columns to be added that can contain nulls, or have a DEFAULT definition specified. Column '{name}' cannot be added to non-empty table '{table.Name}' because it does not satisfy these conditions.");
            table.Rows = table.Rows.Select(row =>
            {
                object value = null;
                if (column.Identity)
                {
                    table.LastIdentity = table.LastIdentity == null ? column.IdentitySeed : table.LastIdentity + column.IdentityIncrement;
                    value = table.LastIdentity;
                }
                else if (fill) value = EvalText(column.Default);
                return row.Append(SqlValues.ForColumn(value, column)).ToArray();
            }).ToList();

            foreach (ConstraintDefinition constraint in definition.Constraints.Where(c => !(c is NullableConstraintDefinition)))
                AddConstraint(table, constraint, name, ConstraintEnforcement.NotSpecified, creating);
        }

        private void SetDefault(TableModel table, ColumnModel column, DefaultConstraintDefinition definition)
        {
            if (column.Default != null)
                throw SqlErrors.Create(1781, $"Column already has a DEFAULT bound to it.");
            string name = definition.ConstraintIdentifier?.Value ?? Db.NewObjectName("DF", table.Name);
            if (Db.ObjectExists(name) || table.Columns.Any(c => Names.Same(c.DefaultName, name)) || Db.Tables.Any(t => t.Columns.Any(c => Names.Same(c.DefaultName, name))))
                throw SqlErrors.Create(2714, $"There is already an object named '{name}' in the database.");
            column.DefaultName = name;
            column.Default = Text(definition.Expression);
        }

        private void AddConstraint(TableModel table, ConstraintDefinition definition, string column, ConstraintEnforcement existingRows, bool creating)
        {
            string name = definition.ConstraintIdentifier?.Value;
            if (name != null && Db.ObjectExists(name))
                throw SqlErrors.Create(2714, $"There is already an object named '{name}' in the database.");
            var constraint = new ConstraintModel { Name = name, Enabled = existingRows != ConstraintEnforcement.NoCheck };
            switch (definition)
            {
                case DefaultConstraintDefinition defaultConstraint:
                    SetDefault(table, table.Columns[ColumnIndexOf(table, defaultConstraint.Column?.Value ?? column)], defaultConstraint);
                    return;
                case UniqueConstraintDefinition unique:
                    constraint.Kind = unique.IsPrimaryKey ? ConstraintKinds.PrimaryKey : ConstraintKinds.Unique;
                    constraint.Columns = unique.Columns.Count > 0 ? unique.Columns.Select(c => NameOf(c.Column)).ToList() : new List<string> { column };
                    constraint.Clustered = unique.Clustered ?? unique.IsPrimaryKey;
                    constraint.Name = name ?? Db.NewObjectName(unique.IsPrimaryKey ? "PK" : "UQ", table.Name);
                    constraint.Enabled = true;
                    if (unique.IsPrimaryKey && table.PrimaryKey != null)
                        throw SqlErrors.Create(1779, $"Table '{table.Name}' already has a primary key defined on it.");
                    foreach (string keyColumn in constraint.Columns)
                    {
                        ColumnModel keyModel = table.Columns[ColumnIndexOf(table, keyColumn)];
                        if (!unique.IsPrimaryKey || !keyModel.Nullable) continue;
                        if (!creating)
                            throw SqlErrors.Create(8111, $"Cannot define PRIMARY KEY constraint on nullable column in table '{table.Name}'.");
                        keyModel.Nullable = false;
                    }
                    CheckUnique(table, constraint.Name, constraint.Columns);
                    break;
                // SQL Server checks that the referenced columns form a primary key or unique
                // constraint of the referenced table. For WITH CHECK it also checks that existing
                // rows have matching keys. This stub checks neither, and a referenced table with
                // no primary key gives an empty referenced-column list.
                case ForeignKeyConstraintDefinition foreignKey:
                    constraint.Kind = ConstraintKinds.ForeignKey;
                    constraint.Columns = foreignKey.Columns.Count > 0 ? foreignKey.Columns.Select(c => c.Value).ToList() : new List<string> { column };
                    TableModel referenced = Db.FindTable(NameOf(foreignKey.ReferenceTableName))
                        ?? throw SqlErrors.Create(1767, $"Foreign key '{name}' references invalid table '{NameOf(foreignKey.ReferenceTableName)}'.");
                    constraint.ReferencedTable = referenced.Name;
                    constraint.ReferencedColumns = foreignKey.ReferencedTableColumns.Count > 0
                        ? foreignKey.ReferencedTableColumns.Select(c => c.Value).ToList()
                        : referenced.PrimaryKey?.Columns.ToList() ?? new List<string>();
                    constraint.Name = name ?? Db.NewObjectName("FK", table.Name);
                    break;
                // SQL Server validates existing rows against a CHECK constraint added WITH CHECK
                // and fails on any row that breaks it. This stub only records the condition text.
                case CheckConstraintDefinition check:
                    constraint.Kind = ConstraintKinds.Check;
                    constraint.Definition = Text(check.CheckCondition);
                    constraint.Columns = column == null ? new List<string>() : new List<string> { column };
                    constraint.Name = name ?? Db.NewObjectName("CK", table.Name);
                    break;
                default:
                    throw SqlErrors.Create(40000, $"The constraint '{Text(definition)}' is not carried out here.");
            }
            foreach (string constraintColumn in constraint.Columns) ColumnIndexOf(table, constraintColumn);
            table.Constraints.Add(constraint);
        }

        private void DropTableElements(TableModel table, IList<AlterTableDropTableElement> elements)
        {
            AlterAtomically(table, () =>
            {
                foreach (AlterTableDropTableElement element in elements)
                {
                    string name = element.Name.Value;
                    if (element.TableElementType == TableElementType.Column)
                    {
                        int index = table.ColumnIndex(name);
                        if (index < 0)
                        {
                            if (element.IsIfExists) continue;
                            throw SqlErrors.Create(4924, $"ALTER TABLE DROP COLUMN failed because column '{name}' does not exist in table '{table.Name}'.");
                        }
                        string dependent = table.Columns[index].DefaultName
                            ?? table.Constraints.FirstOrDefault(c => c.Columns.Any(x => Names.Same(x, name)))?.Name
                            ?? table.Indexes.FirstOrDefault(x => x.Columns.Any(c => Names.Same(c, name)))?.Name;
                        if (dependent != null)
                            throw SqlErrors.Create(5074, $"The object '{dependent}' is dependent on column '{name}'.");
                        table.Columns.RemoveAt(index);
                        table.Rows = table.Rows.Select(row => row.Where((_, i) => i != index).ToArray()).ToList();
                    }
                    else
                    {
                        ColumnModel withDefault = table.Columns.FirstOrDefault(c => Names.Same(c.DefaultName, name));
                        if (withDefault != null)
                        {
                            withDefault.DefaultName = null;
                            withDefault.Default = null;
                        }
                        else if (table.Constraints.RemoveAll(c => Names.Same(c.Name, name)) == 0 && !element.IsIfExists)
                            throw SqlErrors.Create(3728, $"'{name}' is not a constraint.");
                    }
                }
            });
        }

        /// <summary>CHECK / NOCHECK CONSTRAINT: applies to foreign key and check constraints, as on SQL Server.</summary>
        private static void SwitchConstraints(TableModel table, AlterTableConstraintModificationStatement statement)
        {
            bool enable = statement.ConstraintEnforcement == ConstraintEnforcement.Check;
            List<ConstraintModel> targets = statement.All
                ? table.Constraints.Where(c => c.Kind == ConstraintKinds.ForeignKey || c.Kind == ConstraintKinds.Check).ToList()
                : statement.ConstraintNames.Select(n => table.Constraints.FirstOrDefault(c => Names.Same(c.Name, n.Value))
                    ?? throw SqlErrors.Create(4917, $"Constraint '{n.Value}' does not exist.")).ToList();
            foreach (ConstraintModel constraint in targets)
            {
                if (constraint.Kind != ConstraintKinds.ForeignKey && constraint.Kind != ConstraintKinds.Check)
                {
                    if (enable) continue;
                    throw SqlErrors.Create(11415, $"Object '{constraint.Name}' cannot be disabled or enabled. This action applies only to foreign key and check constraints.");
                }
                // SQL Server validates existing rows when this is run WITH CHECK and fails on any
                // row that breaks the constraint. This stub only sets the flag and never reads the
                // WITH option.
                constraint.Enabled = enable;
            }
        }

        private void SwitchTriggers(TableModel table, bool all, IList<Identifier> names, bool enable)
        {
            List<ModuleModel> triggers = all
                ? Db.Modules.Where(m => m.Kind == ModuleKinds.Trigger && Names.Same(m.Table, table.Name)).ToList()
                : names.Select(n => Db.Modules.FirstOrDefault(m => m.Kind == ModuleKinds.Trigger && Names.Same(m.Name, n.Value) && Names.Same(m.Table, table.Name))
                    ?? throw SqlErrors.Create(3701, $"Cannot find the object \"{n.Value}\" because it does not exist or you do not have permissions.")).ToList();
            foreach (ModuleModel trigger in triggers) trigger.Enabled = enable;
        }

        private void CreateIndex(CreateIndexStatement statement)
        {
            TableModel table = FindTable(statement.OnName);
            string name = statement.Name.Value;
            if (table.Indexes.Any(i => Names.Same(i.Name, name)) || table.Constraints.Any(c => Names.Same(c.Name, name)))
                throw SqlErrors.Create(1913, $"The operation failed because an index or statistics with name '{name}' already exists on table '{table.Name}'.");
            var index = new IndexModel
            {
                Name = name,
                Columns = statement.Columns.Select(c => NameOf(c.Column)).ToList(),
                Unique = statement.Unique,
                Clustered = statement.Clustered ?? false
            };
            foreach (string column in index.Columns) ColumnIndexOf(table, column);
            if (index.Unique) CheckUnique(table, name, index.Columns);
            table.Indexes.Add(index);
        }

        /// <summary>REBUILD enables an index (checking a unique one again), DISABLE disables it.</summary>
        private void AlterIndex(AlterIndexStatement statement)
        {
            TableModel table = FindTable(statement.OnName);
            List<IndexModel> targets = statement.All ? table.Indexes.ToList()
                : table.Indexes.Where(i => Names.Same(i.Name, statement.Name.Value)).ToList();
            if (targets.Count == 0 && !statement.All)
            {
                // In SQL Server, a primary key or unique constraint has an index of the same name,
                // which ALTER INDEX rebuilds or disables. This stub returns without changing
                // anything for it.
                if (table.Constraints.Any(c => Names.Same(c.Name, statement.Name.Value))) return;
                throw SqlErrors.Create(1088, $"Cannot find the object \"{statement.Name.Value}\" because it does not exist or you do not have permissions.");
            }
            foreach (IndexModel index in targets)
            {
                if (statement.AlterIndexType == AlterIndexType.Disable) index.Enabled = false;
                else if (statement.AlterIndexType == AlterIndexType.Rebuild)
                {
                    if (index.Unique) CheckUnique(table, index.Name, index.Columns);
                    index.Enabled = true;
                }
                else throw SqlErrors.Create(40000, "Only REBUILD and DISABLE are carried out for indexes here.");
            }
        }

        /// <summary>CREATE refuses an existing name, ALTER needs one, CREATE OR ALTER takes either.</summary>
        private void DefineModule(TSqlStatement statement, string kind, string name, string table)
        {
            string form = statement.GetType().Name;
            ModuleModel existing = Db.FindModule(name);
            if (form.StartsWith("CreateOrAlter", StringComparison.Ordinal))
            {
            }
            else if (form.StartsWith("Create", StringComparison.Ordinal))
            {
                if (existing != null || Db.ObjectExists(name))
                    throw SqlErrors.Create(2714, $"There is already an object named '{name}' in the database.");
            }
            else if (existing == null)
                throw SqlErrors.Create(208, $"Invalid object name '{name}'.");

            // SQL Server will not ALTER, or CREATE OR ALTER, an object of another kind under the
            // same name. This stub never compares kinds: an existing module keeps its kind and
            // table, and only its definition text is replaced.
            if (existing == null)
            {
                existing = new ModuleModel { Name = name, Kind = kind, Table = table };
                Db.Modules.Add(existing);
            }
            existing.Definition = Text(statement);
        }

        /// <summary>A view binds to what it names when it is created: each table, view, synonym and function must exist.</summary>
        private void CheckReferences(TSqlFragment fragment)
        {
            var references = new ReferenceCollector();
            fragment.Accept(references);
            foreach (SchemaObjectName name in references.Objects)
                if (!Names.Same(name.SchemaIdentifier?.Value, "sys") && Db.FindTable(NameOf(name)) == null && Db.FindModule(NameOf(name)) == null)
                    throw SqlErrors.Create(208, $"Invalid object name '{NameOf(name)}'.");
            foreach (string function in references.Functions)
                if (Db.FindModule(function, ModuleKinds.Function) == null)
                    throw SqlErrors.Create(4121, $"Cannot find either column \"dbo\" or the user-defined function or aggregate \"dbo.{function}\", or the name is ambiguous.");
        }

        private sealed class ReferenceCollector : TSqlFragmentVisitor
        {
            public List<SchemaObjectName> Objects { get; } = new List<SchemaObjectName>();

            public List<string> Functions { get; } = new List<string>();

            public override void Visit(NamedTableReference node)
            {
                Objects.Add(node.SchemaObject);
            }

            public override void Visit(SchemaObjectFunctionTableReference node)
            {
                Functions.Add(NameOf(node.SchemaObject));
            }

            public override void Visit(FunctionCall node)
            {
                if (node.CallTarget is MultiPartIdentifierCallTarget) Functions.Add(node.FunctionName.Value);
            }
        }

        private static void SetType(ColumnModel column, DataTypeReference type)
        {
            column.Type = TypeNameOf(type);
            if (type is ParameterizedDataTypeReference parameterized && parameterized.Parameters.Count > 0)
            {
                int first = parameterized.Parameters[0] is MaxLiteral ? -1 : int.Parse(parameterized.Parameters[0].Value);
                if (column.Type == "decimal" || column.Type == "numeric")
                {
                    column.Precision = first;
                    column.Scale = parameterized.Parameters.Count > 1 ? int.Parse(parameterized.Parameters[1].Value) : 0;
                }
                else column.Length = first;
            }
            else if (column.Type == "nvarchar" && Names.Same(type.Name.BaseIdentifier.Value, "sysname")) column.Length = 128;
            else if (column.Type == "decimal" || column.Type == "numeric") column.Precision = 18;
            else if (new[] { "char", "nchar", "varchar", "nvarchar", "binary", "varbinary" }.Contains(column.Type)) column.Length = 1;
        }

        private static string TypeNameOf(DataTypeReference type)
        {
            if (type is SqlDataTypeReference sql) return sql.SqlDataTypeOption.ToString().ToLowerInvariant();
            if (type is XmlDataTypeReference) return "xml";
            string name = type.Name.BaseIdentifier.Value.ToLowerInvariant();
            return name == "sysname" ? "nvarchar" : name;
        }
    }
}
