/*
 * Supplies the PostgreSQL parts of DatabaseConnector_Common: an Npgsql connection built from the
 * stored connection string, and a result insert whose returning id clause gives SaveResults the
 * new row's id as its scalar.
 */
using System.Data.Common;
using Npgsql;
using SimplexDatabaseConnector_Common;

namespace SimplexDatabaseConnector_PostgreSQL
{
    /// <summary>
    /// The connector's database on PostgreSQL (schema: schema_postgresql.sql)
    /// </summary>
    public class DatabaseConnector_PostgreSQL : DatabaseConnector_Common
    {
        public DatabaseConnector_PostgreSQL(string _ConnectionString, string _LabTestAuthorLogin)
            : base(_ConnectionString, _LabTestAuthorLogin)
        {
        }

        protected override DbConnection CreateConnection()
        {
            return new NpgsqlConnection(connectionString);
        }

        protected override string InsertResultSql =>
            "insert into results (external_device_id, author_login, serialized_result, identifier, result_text) values (@device, @author, @serialized, @identifier, @text) returning id";
    }
}
