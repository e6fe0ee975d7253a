using MySql.Data.MySqlClient;
using RalbeTia;
using Xunit;

// Every test empties the database it uses first, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalbeTia.Tests
{
    /// <summary>
    /// Empties and reads the databases that scripts/start-db creates, past the library's code.
    /// </summary>
    static class TestDatabase
    {
        static MySqlConnection open(DatabaseAuth auth)
        {
            var connection = new MySqlConnection($"Server=127.0.0.1;Port=3306;Database={auth.DbName};User ID={auth.User};Password={auth.Pass}");
            connection.Open();
            return connection;
        }

        public static void Clear(DatabaseAuth auth)
        {
            using (var connection = open(auth))
            {
                new MySqlCommand("DELETE FROM CODES; DELETE FROM LOG; DELETE FROM LICENSE; DELETE FROM ACTIVATION_STATES; DELETE FROM ACTIVATIONS_LOG", connection).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The first column of the first row, with ?Code set to code; null when there is none.
        /// </summary>
        public static object Read(DatabaseAuth auth, string sql, string code = null)
        {
            using (var connection = open(auth))
            {
                var cmd = new MySqlCommand(sql, connection);
                cmd.Parameters.AddWithValue("?Code", code);
                object value = cmd.ExecuteScalar();
                return value is System.DBNull ? null : value;
            }
        }

        public static long Count(DatabaseAuth auth, string sql, string code = null)
        {
            return System.Convert.ToInt64(Read(auth, sql, code));
        }
    }
}
