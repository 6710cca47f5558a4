/*
 * Source server, database, SQL login and Gemini version, posted to Connect and kept in the session
 * as JSON.
 */
namespace Migration
{
    public class ConnectionDetails
    {
        public string serverName { get; set; }
        public string databaseName { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public int version { get; set; }

    }
}
