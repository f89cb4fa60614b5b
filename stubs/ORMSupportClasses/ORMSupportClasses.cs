// Stand-in for the LLBLGen Pro runtime (SD.LLBLGen.Pro.ORMSupportClasses), which no registry
// here serves. It holds only the members DalviNex calls and hands its SQL, with values as
// parameters, to PostgreSQL through Npgsql, on the connection string in the appSettings key
// Main.ConnectionString.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using Npgsql;

namespace SD.LLBLGen.Pro.ORMSupportClasses
{
    /// <summary>
    /// A column of an entity's table. Comparing it with a value gives a predicate.
    /// </summary>
    public class EntityField
    {
        public EntityField(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public static FieldCompareValuePredicate operator ==(EntityField field, object value)
        {
            return new FieldCompareValuePredicate(field, "=", value);
        }

        public static FieldCompareValuePredicate operator !=(EntityField field, object value)
        {
            return new FieldCompareValuePredicate(field, "<>", value);
        }
    }

    /// <summary>
    /// A field compared with a value: "Name op @p0".
    /// </summary>
    public class FieldCompareValuePredicate
    {
        public FieldCompareValuePredicate(EntityField field, string op, object value)
        {
            Field = field;
            Operator = op;
            Value = value;
        }

        public EntityField Field { get; private set; }
        public string Operator { get; private set; }
        public object Value { get; private set; }
    }

    /// <summary>
    /// The filter that GetMulti selects by.
    /// </summary>
    public class PredicateExpression
    {
        public PredicateExpression(FieldCompareValuePredicate predicate)
        {
            Predicate = predicate;
        }

        public FieldCompareValuePredicate Predicate { get; private set; }
    }

    /// <summary>
    /// One row of a table, its columns by name. Save inserts it while it is new, else updates it
    /// by its primary key; either way it is no longer new afterwards.
    /// </summary>
    public abstract class EntityBase
    {
        private readonly Dictionary<string, object> fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        protected EntityBase(string tableName, string primaryKeyName)
        {
            TableName = tableName;
            PrimaryKeyName = primaryKeyName;
            IsNew = true;
        }

        public string TableName { get; private set; }
        public string PrimaryKeyName { get; private set; }
        public bool IsNew { get; set; }

        protected T GetValue<T>(string name)
        {
            object value;
            return fields.TryGetValue(name, out value) && value != DBNull.Value ? (T)value : default(T);
        }

        protected internal void SetValue(string name, object value)
        {
            fields[name] = value ?? DBNull.Value;
        }

        /// <summary>
        /// Inserts the row, taking the key the database gives it, or updates the row with this key.
        /// </summary>
        public void Save()
        {
            using (NpgsqlConnection connection = OpenConnection())
            using (NpgsqlCommand command = connection.CreateCommand())
            {
                List<string> columns = fields.Keys.Where(c => !c.Equals(PrimaryKeyName, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (string column in columns)
                {
                    command.Parameters.AddWithValue(column, fields[column]);
                }
                if (IsNew)
                {
                    command.CommandText = "INSERT INTO " + TableName + " (" + string.Join(", ", columns) + ") VALUES ("
                        + string.Join(", ", columns.Select(c => "@" + c)) + ") RETURNING " + PrimaryKeyName;
                    fields[PrimaryKeyName] = command.ExecuteScalar();
                    IsNew = false;
                    return;
                }
                command.CommandText = "UPDATE " + TableName + " SET " + string.Join(", ", columns.Select(c => c + " = @" + c))
                    + " WHERE " + PrimaryKeyName + " = @" + PrimaryKeyName;
                command.Parameters.AddWithValue(PrimaryKeyName, fields[PrimaryKeyName]);
                command.ExecuteNonQuery();
            }
        }

        internal static NpgsqlConnection OpenConnection()
        {
            NpgsqlConnection connection = new NpgsqlConnection(ConfigurationManager.AppSettings["Main.ConnectionString"]);
            connection.Open();
            return connection;
        }
    }

    /// <summary>
    /// The rows of one entity's table that GetMulti fetched, each loaded as not new.
    /// </summary>
    public abstract class EntityCollectionBase<TEntity> : Collection<TEntity> where TEntity : EntityBase, new()
    {
        public void GetMulti(PredicateExpression filter)
        {
            Clear();
            using (NpgsqlConnection connection = EntityBase.OpenConnection())
            using (NpgsqlCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM " + new TEntity().TableName + " WHERE "
                    + filter.Predicate.Field.Name + " " + filter.Predicate.Operator + " @p0";
                command.Parameters.AddWithValue("p0", filter.Predicate.Value);
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        TEntity entity = new TEntity();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            entity.SetValue(reader.GetName(i), reader.GetValue(i));
                        }
                        entity.IsNew = false;
                        Add(entity);
                    }
                }
            }
        }
    }
}
