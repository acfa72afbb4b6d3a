// Stand-in for DbLinq's DataContext (namespace DbLinq.Data.Linq), the LINQ data context that the
// entity mappings of Common were made for; no registry serves DbLinq. It holds only the
// members that the stores call. Tables and columns come from the entities' System.Data.Linq.Mapping
// attributes, every command goes through the connection it is handed, and values go in as
// parameters.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Data.Linq.Mapping;

namespace DbLinq.Data.Linq
{
    public class DataContext : IDisposable
    {
        private readonly IDbConnection connection;
        private readonly List<object> inserts = new List<object>();
        private readonly List<object> changed = new List<object>();
        private bool disposed;

        /// <summary>
        /// The connection stays the caller's: it is opened for each command when closed and closed
        /// again after it.
        /// </summary>
        public DataContext(IDbConnection connection)
        {
            this.connection = connection;
        }

        public Table<T> GetTable<T>() where T : class
        {
            return new Table<T>(this);
        }

        public int ExecuteCommand(string command)
        {
            return Run(cmd =>
            {
                cmd.CommandText = command;
                return cmd.ExecuteNonQuery();
            });
        }

        /// <summary>
        /// Inserts what InsertOnSubmit queued, leaving db-generated keys to the database, then
        /// updates by primary key every entity read through this context that has changed since.
        /// </summary>
        public void SubmitChanges()
        {
            // Each statement runs as its own command with no transaction, unlike DbLinq's
            // SubmitChanges, which wraps the batch in one. A failure partway leaves the earlier
            // rows written.
            foreach (object entity in inserts)
            {
                Mapping map = Mapping.Of(entity.GetType());
                // DbLinq reads a database-generated key back into the entity after the insert.
                // This stub leaves such columns out and never writes the new value back, so the
                // entity keeps its default key.
                List<Column> columns = map.Columns.Where(c => !c.Attribute.IsDbGenerated).ToList();
                Run(cmd =>
                {
                    cmd.CommandText = String.Format("INSERT INTO {0} ({1}) VALUES ({2})", map.TableName,
                        String.Join(", ", columns.Select(c => c.Name)),
                        String.Join(", ", columns.Select((c, i) => "@p" + i)));
                    AddParameters(cmd, columns.Select(c => c.Get(entity)));
                    return cmd.ExecuteNonQuery();
                });
            }
            inserts.Clear();

            foreach (object entity in changed)
            {
                Mapping map = Mapping.Of(entity.GetType());
                List<Column> values = map.Columns.Where(c => !c.Attribute.IsPrimaryKey).ToList();
                List<Column> keys = map.Columns.Where(c => c.Attribute.IsPrimaryKey).ToList();
                Run(cmd =>
                {
                    cmd.CommandText = String.Format("UPDATE {0} SET {1} WHERE {2}", map.TableName,
                        String.Join(", ", values.Select((c, i) => c.Name + " = @p" + i)),
                        String.Join(" AND ", keys.Select((c, i) => c.Name + " = @p" + (values.Count + i))));
                    AddParameters(cmd, values.Concat(keys).Select(c => c.Get(entity)));
                    return cmd.ExecuteNonQuery();
                });
            }
            changed.Clear();
        }

        /// <summary>
        /// Ends the context: a query made through it can no longer be enumerated.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
        }

        internal void QueueInsert(object entity)
        {
            inserts.Add(entity);
        }

        /// <summary>
        /// Reads every row of T's table; each entity read is watched for changes.
        /// </summary>
        internal List<T> Load<T>()
        {
            Mapping map = Mapping.Of(typeof(T));
            return Run(cmd =>
            {
                cmd.CommandText = String.Format("SELECT {0} FROM {1}", String.Join(", ", map.Columns.Select(c => c.Name)), map.TableName);
                List<T> rows = new List<T>();
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Every load builds new objects with no identity cache, so two reads of
                        // one row give two instances. DbLinq instead hands back the entity it
                        // already tracks for that key.
                        T entity = Activator.CreateInstance<T>();
                        for (int i = 0; i < map.Columns.Count; i++)
                        {
                            map.Columns[i].Set(entity, reader.GetValue(i));
                        }
                        INotifyPropertyChanged notifying = entity as INotifyPropertyChanged;
                        if (notifying != null)
                        {
                            // Only entities that raise PropertyChanged are tracked. DbLinq also
                            // finds changes to other entities by comparing them against their
                            // values as read.
                            notifying.PropertyChanged += (sender, args) => { if (!changed.Contains(sender)) changed.Add(sender); };
                        }
                        rows.Add(entity);
                    }
                }
                return rows;
            });
        }

        private TResult Run<TResult>(Func<IDbCommand, TResult> action)
        {
            if (disposed)
                throw new ObjectDisposedException(GetType().Name);
            bool wasClosed = connection.State == ConnectionState.Closed;
            if (wasClosed)
                connection.Open();
            try
            {
                using (IDbCommand cmd = connection.CreateCommand())
                {
                    return action(cmd);
                }
            }
            finally
            {
                if (wasClosed)
                    connection.Close();
            }
        }

        private static void AddParameters(IDbCommand cmd, IEnumerable<object> values)
        {
            int i = 0;
            foreach (object value in values)
            {
                IDbDataParameter parameter = cmd.CreateParameter();
                parameter.ParameterName = "@p" + i++;
                parameter.Value = value ?? DBNull.Value;
                cmd.Parameters.Add(parameter);
            }
        }

        private sealed class Column
        {
            public ColumnAttribute Attribute;
            public string Name;
            public PropertyInfo Property;
            public FieldInfo Storage;

            public object Get(object entity)
            {
                return Storage != null ? Storage.GetValue(entity) : Property.GetValue(entity, null);
            }

            /// <summary>
            /// Writes the storage field where the mapping names one, so loading raises no change.
            /// </summary>
            public void Set(object entity, object value)
            {
                Type type = Storage != null ? Storage.FieldType : Property.PropertyType;
                Type target = Nullable.GetUnderlyingType(type) ?? type;
                object converted = value == null || value is DBNull ? null
                    : target.IsInstanceOfType(value) ? value
                    : Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                if (Storage != null)
                    Storage.SetValue(entity, converted);
                else
                    Property.SetValue(entity, converted, null);
            }
        }

        private sealed class Mapping
        {
            private static readonly Dictionary<Type, Mapping> cache = new Dictionary<Type, Mapping>();

            public string TableName;
            public List<Column> Columns = new List<Column>();

            public static Mapping Of(Type type)
            {
                lock (cache)
                {
                    Mapping map;
                    if (cache.TryGetValue(type, out map))
                        return map;
                    TableAttribute table = (TableAttribute)type.GetCustomAttributes(typeof(TableAttribute), true).FirstOrDefault();
                    map = new Mapping { TableName = table != null && table.Name != null ? table.Name : type.Name };
                    foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        ColumnAttribute column = (ColumnAttribute)property.GetCustomAttributes(typeof(ColumnAttribute), true).FirstOrDefault();
                        if (column == null)
                            continue;
                        map.Columns.Add(new Column
                        {
                            Attribute = column,
                            Name = column.Name ?? property.Name,
                            Property = property,
                            Storage = column.Storage == null ? null
                                : property.DeclaringType.GetField(column.Storage, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        });
                    }
                    cache[type] = map;
                    return map;
                }
            }
        }
    }
}
