/*
 * Stores entities in a SQL Server Compact file. Initialize must run first: it builds the spec map,
 * creates the file and the two fixed tables when the file is missing, and opens one connection
 * that lasts until Close. It then loads each type's rows through the factory, reads the
 * relationship rows and hands both to the linker. Each PersistChanges call writes inside one
 * database transaction, held in a field that CreateCommand attaches to every command. An entity
 * table is named after its class's short name, and EntityLists maps that name to the full type
 * name.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Zalsabex.ObjectLounge.Framework.BaseConcerns;
using Zalsabex.ObjectLounge.Framework.MetaModel;

namespace Zalsabex.ObjectLounge.SyncProvider.SqlCE
{
    /// <summary>
    /// Stores the entities in a SQL Server Compact file: one table per entity type with its data
    /// fields, one table of the relationships, and one table naming the type that each entity table
    /// holds.
    /// </summary>
    public class SqlCESyncProvider : ISyncProvider
    {
        /// <summary>
        /// Maps a field type to its column type. GetColumnType unwraps Nullable first, so an int?
        /// field also gives "int". A field of any other type throws when its table is created.
        /// </summary>
        private static readonly Dictionary<Type, string> ColumnTypes = new Dictionary<Type, string>
        {
            { typeof(Guid), "uniqueidentifier" },
            { typeof(string), "ntext" },
            { typeof(int), "int" },
            { typeof(long), "bigint" },
            { typeof(bool), "bit" },
            { typeof(DateTime), "datetime" },
            { typeof(double), "float" },
            { typeof(decimal), "numeric(28, 8)" }
        };

        private readonly string _databasePath;
        /// <summary>
        /// Keyed by class type. PersistChanges looks an entity up by its runtime type's BaseType,
        /// so this lookup matches only when an instance's direct base is the registered class;
        /// otherwise the indexer throws.
        /// </summary>
        private Dictionary<Type, EntitySpec> _entitySpecs;
        private SqlCeConnection _connection;
        /// <summary>
        /// Set only inside PersistChanges. Schema creation and loading in Initialize therefore run
        /// with no transaction attached.
        /// </summary>
        private SqlCeTransaction _transaction;

        public SqlCESyncProvider(string databasePath)
        {
            _databasePath = databasePath;
        }

        /// <summary>
        /// Creates the file and its schema on the first start, then loads every stored entity and
        /// hands the relationships to the linker.
        /// </summary>
        public void Initialize(IInstanceFactory factory, Linker linker)
        {
            // Every later step reads this map, which is why Initialize must come before
            // PersistChanges.
            _entitySpecs = linker.EntitySpecs.ToDictionary(it => it.ClassType);

            var connectionString = "Data Source=" + _databasePath;
            // Existence is checked before CreateDatabase. The fixed tables are created only for a
            // file this call made, and an existing file is used as it is.
            var isNew = !File.Exists(_databasePath);
            if (isNew)
            {
                using (var engine = new SqlCeEngine(connectionString))
                {
                    engine.CreateDatabase();
                }
            }

            _connection = new SqlCeConnection(connectionString);
            _connection.Open();

            if (isNew)
            {
                // Lets a later start see that the table under a short name belongs to a different
                // full type.
                Execute("CREATE TABLE [EntityLists] ([ListName] nvarchar(256) NOT NULL PRIMARY KEY, [TypeName] nvarchar(1024) NOT NULL)");
                // One row per link target. Position numbers the targets of one holder 0, 1, 2 and
                // so on, which keeps their order across a restart.
                Execute("CREATE TABLE [Relationships] ([SourceID] uniqueidentifier NOT NULL, [TargetType] nvarchar(1024) NOT NULL, [TargetID] uniqueidentifier NOT NULL, [Position] int NOT NULL)");
            }

            var entities = new List<IUnitOfWorkConcern>();
            foreach (var entitySpec in _entitySpecs.Values)
            {
                entities.AddRange(LoadEntities(factory, entitySpec));
            }

            // Relationships are read only after all types are loaded, so the linker can resolve
            // every target id.
            var targets = ReadRelationships();
            var typesByName = _entitySpecs.Keys.ToDictionary(it => it.FullName);
            // An entity with no relationship rows still gets an empty holder array, so the linker
            // sees it and files it as a root. Rows grouped by target type name: (T1, x), (T1, y),
            // (T2, z) give holder T1 [x, y] and holder T2 [z], in read order.
            linker.Link(entities.Select(entity =>
            {
                List<KeyValuePair<string, Guid>> entityTargets;
                if (!targets.TryGetValue(entity.KeyManagementConcern.EntityID, out entityTargets))
                    return new EntityRelationship(entity, new RelationshipHolder[0]);
                return new EntityRelationship(entity, entityTargets.GroupBy(it => it.Key)
                    .Select(it => new RelationshipHolder(GetTargetType(typesByName, it.Key, entity), it.Select(target => target.Value).ToArray())).ToArray());
            }).ToArray());
        }

        /// <summary>
        /// Writes the changes of one commit in one database transaction; an update replaces the
        /// stored row and relationships.
        /// </summary>
        public void PersistChanges(IEnumerable<IUnitOfWorkConcern> insertedEntities, IEnumerable<IUnitOfWorkConcern> updatedEntities,
            IEnumerable<IUnitOfWorkConcern> deletedEntities, Linker linker)
        {
            // Every statement below joins this transaction through CreateCommand, and the Commit
            // at the end writes the whole batch at once.
            using (_transaction = _connection.BeginTransaction())
            {
                // An update is a delete and a reinsert, so updated entities lose their row and
                // their outgoing relationship rows here along with deleted ones. Rows of other
                // entities that point at a deleted entity are not touched.
                foreach (var entity in deletedEntities.Concat(updatedEntities))
                {
                    var entitySpec = _entitySpecs[entity.GetType().BaseType];
                    Execute("DELETE FROM [" + entitySpec.ClassType.Name + "] WHERE [" + entitySpec.EntityIDSpec.IDField.Name + "] = @p0", entity.KeyManagementConcern.EntityID);
                    Execute("DELETE FROM [Relationships] WHERE [SourceID] = @p0", entity.KeyManagementConcern.EntityID);
                }

                foreach (var entity in updatedEntities.Concat(insertedEntities))
                {
                    var entitySpec = _entitySpecs[entity.GetType().BaseType];
                    var fields = GetStoredFields(entitySpec);
                    // Column list and placeholders come from the same field array, so they line
                    // up: fields [ID, Name] give "([ID], [Name]) VALUES (@p0, @p1)".
                    Execute("INSERT INTO [" + entitySpec.ClassType.Name + "] (" + string.Join(", ", fields.Select(it => "[" + it.Name + "]")) + ") VALUES (" + string.Join(", ", fields.Select((it, i) => "@p" + i)) + ")",
                        fields.Select(it => it.GetValue(entity)).ToArray());

                    // Relationships come from the linker's current view of the entity, as target
                    // ids per target type.
                    foreach (var relationshipHolder in linker.GetRelationship(entity).RelationshipHolder)
                    {
                        // The position restarts at 0 for each holder, so order is kept per target
                        // type.
                        var position = 0;
                        foreach (var target in relationshipHolder.Targets)
                        {
                            Execute("INSERT INTO [Relationships] ([SourceID], [TargetType], [TargetID], [Position]) VALUES (@p0, @p1, @p2, @p3)",
                                entity.KeyManagementConcern.EntityID, relationshipHolder.TargetType.FullName, target, position++);
                        }
                    }
                }

                _transaction.Commit();
            }
            // Cleared so commands issued outside a commit do not get the disposed transaction.
            _transaction = null;
        }

        public void Close()
        {
            // A second call finds null and does nothing.
            if (_connection != null)
            {
                _connection.Dispose();
                _connection = null;
            }
        }

        /// <summary>
        /// Reads the stored entities of one type; a type stored for the first time gets its table.
        /// </summary>
        private IEnumerable<IUnitOfWorkConcern> LoadEntities(IInstanceFactory factory, EntitySpec entitySpec)
        {
            var type = entitySpec.ClassType;
            var fields = GetStoredFields(entitySpec);

            // Null means the type has no table yet: ExecuteScalar gives null when no row matches,
            // and the as-cast gives null for a database null.
            var storedTypeName = ExecuteScalar("SELECT [TypeName] FROM [EntityLists] WHERE [ListName] = @p0", type.Name) as string;
            if (storedTypeName == null)
            {
                // The identity column becomes NOT NULL PRIMARY KEY and every other column is
                // nullable. The text is built before Execute runs, so an unsupported field type
                // throws before anything is created.
                Execute("CREATE TABLE [" + type.Name + "] (" + string.Join(", ", fields.Select(it => "[" + it.Name + "] " + GetColumnType(it) + (it.Name == entitySpec.EntityIDSpec.IDField.Name ? " NOT NULL PRIMARY KEY" : " NULL"))) + ")");
                Execute("INSERT INTO [EntityLists] ([ListName], [TypeName]) VALUES (@p0, @p1)", type.Name, type.FullName);
                // A table created just now has no rows to load.
                return new IUnitOfWorkConcern[0];
            }

            // A table whose short name matches but whose full type differs throws rather than
            // loading another type's rows.
            if (storedTypeName != type.FullName)
                throw Error.ListLoadTypeMismatch(storedTypeName, type);

            var entities = new List<IUnitOfWorkConcern>();
            using (var command = CreateCommand("SELECT * FROM [" + type.Name + "]"))
            using (var reader = command.ExecuteReader())
            {
                // Columns are matched to fields by name once per reader, not per row. A column
                // with no matching stored field throws. A stored field with no column keeps
                // whatever value the factory gave it.
                var columns = new FieldInfo[reader.FieldCount];
                for (var i = 0; i < columns.Length; i++)
                {
                    columns[i] = fields.FirstOrDefault(it => it.Name == reader.GetName(i));
                    if (columns[i] == null)
                        throw Error.ListLoadFieldMismatch(reader.GetName(i), type);
                }

                while (reader.Read())
                {
                    var entity = factory.CreateInstance(type);
                    for (var i = 0; i < columns.Length; i++)
                    {
                        // Values are written straight into the fields by reflection, not through
                        // properties. A database null becomes null, and anything else goes through
                        // ConvertValue.
                        columns[i].SetValue(entity, reader.IsDBNull(i) ? null : ConvertValue(reader.GetValue(i), columns[i].FieldType));
                    }
                    entities.Add(entity);
                }
            }
            return entities;
        }

        /// <summary>
        /// The targets of each source entity, as target type name and id, in their stored order.
        /// </summary>
        private Dictionary<Guid, List<KeyValuePair<string, Guid>>> ReadRelationships()
        {
            var targets = new Dictionary<Guid, List<KeyValuePair<string, Guid>>>();
            // Sorting by Position across all rows still leaves each source's list in ascending
            // Position. Holders of different types interleave by position, but the GroupBy in
            // Initialize splits them again and keeps that order.
            using (var command = CreateCommand("SELECT [SourceID], [TargetType], [TargetID] FROM [Relationships] ORDER BY [Position]"))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var sourceID = (Guid)reader.GetValue(0);
                    if (!targets.ContainsKey(sourceID))
                        targets.Add(sourceID, new List<KeyValuePair<string, Guid>>());
                    targets[sourceID].Add(new KeyValuePair<string, Guid>((string)reader.GetValue(1), (Guid)reader.GetValue(2)));
                }
            }
            return targets;
        }

        private static Type GetTargetType(Dictionary<string, Type> typesByName, string storedTypeName, IUnitOfWorkConcern entity)
        {
            Type type;
            // A stored target type name that is not in the current model throws, naming the loaded
            // entity's type.
            if (!typesByName.TryGetValue(storedTypeName, out type))
                throw Error.ListLoadTypeMismatch(storedTypeName, entity.GetType().BaseType);
            return type;
        }

        /// <summary>
        /// The identity field and every field marked as data field, of the type and its base types.
        /// </summary>
        private static FieldInfo[] GetStoredFields(EntitySpec entitySpec)
        {
            // The identity field comes first, so it is the first column and @p0 on insert. It is
            // excluded by name in the loop so it is not added twice.
            var fields = new List<FieldInfo> { entitySpec.EntityIDSpec.IDField };
            for (var type = entitySpec.ClassType; type != null; type = type.BaseType)
            {
                // DeclaredOnly with the walk up the base chain finds each field once, at the type
                // that declares it, starting with the most derived type.
                fields.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(it => it.IsDefined(typeof(DataFieldAttribute), false) && it.Name != entitySpec.EntityIDSpec.IDField.Name));
            }
            return fields.ToArray();
        }

        private static string GetColumnType(FieldInfo field)
        {
            string columnType;
            if (!ColumnTypes.TryGetValue(Nullable.GetUnderlyingType(field.FieldType) ?? field.FieldType, out columnType))
                throw Error.DataFieldTypeNotSupported(field);
            return columnType;
        }

        private static object ConvertValue(object value, Type fieldType)
        {
            var type = Nullable.GetUnderlyingType(fieldType) ?? fieldType;
            // A value that already fits the field's type is kept. Anything else is converted with
            // the invariant culture, so the result does not depend on the thread's culture.
            return type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private SqlCeCommand CreateCommand(string commandText, params object[] values)
        {
            var command = _connection.CreateCommand();
            command.CommandText = commandText;
            command.Transaction = _transaction;
            for (var i = 0; i < values.Length; i++)
            {
                // Parameters are named @p0, @p1 and so on in the order of values, matching the
                // placeholders that the command texts use.
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return command;
        }

        private void Execute(string commandText, params object[] values)
        {
            using (var command = CreateCommand(commandText, values))
            {
                command.ExecuteNonQuery();
            }
        }

        private object ExecuteScalar(string commandText, params object[] values)
        {
            using (var command = CreateCommand(commandText, values))
            {
                return command.ExecuteScalar();
            }
        }
    }
}
