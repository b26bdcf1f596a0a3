/*
 * Holds SQL Server login settings that XmlSerializer can read and write, and turns them into a
 * connection string; proc names the default stored procedure that DBConnection uses.
 */
using System.Xml.Serialization;

namespace DBEngine
{
    [XmlType("TSqlConnData")]
    public class TSqlConnData
    {
        [XmlElement("user")]
        public string user { get; set; }

        [XmlElement("pass")]
        public string pass { get; set; }

        [XmlElement("instance")]
        public string instance { get; set; }

        [XmlElement("dbdir")]
        public string dbdir { get; set; }

        [XmlElement("proc")]
        public string proc { get; set; }

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to create instances during
        /// deserialization.
        /// </summary>
        public TSqlConnData()
        {
        }

        public TSqlConnData(string _user, string _pass, string _instance, string _dbdir, string _proc)
        {
            this.user = _user;
            this.pass = _pass;
            this.instance = _instance;
            this.dbdir = _dbdir;
            this.proc = _proc;
        }

        public string getConnectionString()
        {
            // Uses SQL login instead of Windows authentication, waits at most 3 seconds to
            // connect, and enables MultipleActiveResultSets.
            return "user id=" + this.user + ";password=" + this.pass + ";Data Source=" + this.instance + ";Trusted_Connection=no;database=" + this.dbdir + "; connection timeout=3;MultipleActiveResultSets=True";
        }
    }
}
