// Stand-in for the Dapper.Contrib library, which no registry serves here: the CRUD calls the
// program makes, built over Dapper. Table: the class name plus "s"; key: the [Key] property.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Dapper;

namespace Dapper.Contrib.Extensions
{
    [AttributeUsage(AttributeTargets.Property)]
    public class KeyAttribute : Attribute
    {
    }

    public static class SqlMapperExtensions
    {
        private static string Table<T>()
        {
            return "`" + typeof(T).Name + "s`";
        }

        private static PropertyInfo Key<T>()
        {
            // Only a property marked [Key] counts here, and if none is marked First throws.
            // Dapper.Contrib itself falls back to a property named Id.
            return typeof(T).GetProperties().First(p => p.IsDefined(typeof(KeyAttribute), false));
        }

        private static List<PropertyInfo> Columns<T>()
        {
            var key = Key<T>();
            return typeof(T).GetProperties().Where(p => p != key && p.CanWrite).ToList();
        }

        public static IEnumerable<T> GetAll<T>(this IDbConnection connection) where T : class
        {
            return connection.Query<T>("SELECT * FROM " + Table<T>());
        }

        public static T Get<T>(this IDbConnection connection, dynamic id) where T : class
        {
            string sql = "SELECT * FROM " + Table<T>() + " WHERE `" + Key<T>().Name + "` = @id";
            return connection.QueryFirstOrDefault<T>(sql, new { id = (object)id });
        }

        public static long Insert<T>(this IDbConnection connection, T entity) where T : class
        {
            var columns = Columns<T>();
            string sql = "INSERT INTO " + Table<T>() + " (" + string.Join(", ", columns.Select(c => "`" + c.Name + "`"))
                + ") VALUES (" + string.Join(", ", columns.Select(c => "@" + c.Name)) + "); SELECT last_insert_rowid();";
            long id = connection.ExecuteScalar<long>(sql, entity);
            var key = Key<T>();
            key.SetValue(entity, Convert.ChangeType(id, key.PropertyType));
            return id;
        }

        public static bool Update<T>(this IDbConnection connection, T entity) where T : class
        {
            string sql = "UPDATE " + Table<T>() + " SET " + string.Join(", ", Columns<T>().Select(c => "`" + c.Name + "` = @" + c.Name))
                + " WHERE `" + Key<T>().Name + "` = @" + Key<T>().Name;
            return connection.Execute(sql, entity) > 0;
        }

        public static bool Delete<T>(this IDbConnection connection, T entity) where T : class
        {
            string sql = "DELETE FROM " + Table<T>() + " WHERE `" + Key<T>().Name + "` = @" + Key<T>().Name;
            return connection.Execute(sql, entity) > 0;
        }
    }
}
