/*
 * Plain container of public fields for database connection details, a user's login and a
 * connection string, with no logic.
 */
namespace RenvaRel
{
    public class DbSession
    {
        public string serverName;
        public string dbName;
        public string dbUser;
        public string dbPassword;

        public int selskap;
        public int tab;
        public string bruker;
        public string passord;
        public string ansattNr;

        public string logInfo;
        public string connectionString;
    }
}
