namespace RalbeTia
{
    /// <summary>
    /// Which database to open and as whom; scripts/start-db creates both.
    /// </summary>
    public class DatabaseAuth
    {
        public string DbName { get; }
        public string User { get; }
        public string Pass { get; }

        public DatabaseAuth(string dbName, string user, string pass)
        {
            DbName = dbName;
            User = user;
            Pass = pass;
        }

        public static DatabaseAuth DB2019()
        {
            return new DatabaseAuth("brametix2019", "brametix2019", "brametix2019");
        }

        /// <summary>
        /// The 2024 licence store, in a database of the same schema as the 2019 one.
        /// </summary>
        public static DatabaseAuth DB2024Schema2019()
        {
            return new DatabaseAuth("brametix2024", "brametix2024", "brametix2024");
        }
    }
}
