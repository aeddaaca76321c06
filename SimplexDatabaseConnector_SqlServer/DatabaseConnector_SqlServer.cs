/*
 * Supplies the SQL Server parts the shared connector base needs: the connection it opens and the
 * insert statement it runs for a result, with the connection string and author login passed
 * unchanged to the base.
 */
using System.Data.Common;
using System.Data.SqlClient;
using SimplexDatabaseConnector_Common;

namespace SimplexDatabaseConnector_SqlServer
{
    /// <summary>
    /// The connector's database on SQL Server (schema: schema_sqlserver.sql)
    /// </summary>
    public class DatabaseConnector_SqlServer : DatabaseConnector_Common
    {
        public DatabaseConnector_SqlServer(string _ConnectionString, string _LabTestAuthorLogin)
            : base(_ConnectionString, _LabTestAuthorLogin)
        {
        }

        protected override DbConnection CreateConnection()
        {
            return new SqlConnection(connectionString);
        }

        /// <summary>
        /// OUTPUT inserted.id makes SQL Server return the new row's id as a one-column row from the
        /// insert itself, so no second query is needed to learn it.
        /// </summary>
        protected override string InsertResultSql =>
            "insert into results (external_device_id, author_login, serialized_result, identifier, result_text) output inserted.id values (@device, @author, @serialized, @identifier, @text)";
    }
}
