/*
 * Implements each database operation of DatabaseConnector_Base once over System.Data.Common,
 * leaving the subclass only the connection type and the result-insert statement. Each public
 * method opens its own connection through Open and runs parameterised commands built by Command.
 * On an exception it stores the exception in lastException and returns false, with its out values
 * holding what was set before or during the try. Container lookups share ReadContainers, which
 * reads the container rows and then their rate and product ids, while SaveResults writes the
 * result row and its values inside one transaction.
 */
using System.Data.Common;
using SimplexAnalyzersCommon;

namespace SimplexDatabaseConnector_Common
{
    /// <summary>
    /// The SQL logic of DatabaseConnector_Base, written once over System.Data.Common; a server's
    /// connector supplies its connection and the SQL that differs.
    /// </summary>
    public abstract class DatabaseConnector_Common : DatabaseConnector_Base
    {
        /// <summary>
        /// Protected so the server's CreateConnection can build its connection from it.
        /// </summary>
        protected readonly string connectionString;
        private readonly string labTestAuthorLogin;
        /// <summary>
        /// Starts with a placeholder so GetLastException returns an exception even before any call
        /// has failed.
        /// </summary>
        private Exception lastException = new Exception("Неизвестная ошибка");

        protected DatabaseConnector_Common(string _ConnectionString, string _LabTestAuthorLogin)
        {
            connectionString = _ConnectionString;
            labTestAuthorLogin = _LabTestAuthorLogin;
        }

        /// <summary>
        /// A new, closed connection to the server
        /// </summary>
        protected abstract DbConnection CreateConnection();

        /// <summary>
        /// Inserts a result row from @device, @author, @serialized, @identifier, @text and returns its id
        /// </summary>
        protected abstract string InsertResultSql { get; }

        /// <summary>
        /// ReadContainers reads these columns by position, so their order here has to match the
        /// ordinals used there.
        /// </summary>
        private const string ContainerColumns =
            "id, number, patient_id, patient_sname, patient_name, patient_mname, patient_birthdate, patient_sex, order_date, fill_date, bio_id, cont_id";

        public Exception GetLastException()
        {
            return lastException;
        }

        public bool GetAvailableExternalDevices(string _ComputerName, out List<ExternalDeviceInfo> _ExternalDevices)
        {
            // Assigned before the try because out values must be set on the failure path too; rows
            // read before an exception stay in the list.
            _ExternalDevices = new List<ExternalDeviceInfo>();
            try
            {
                using DbConnection connection = Open();
                using DbCommand command = Command(connection,
                    "select id, name, device_type, result_association_type_id, options from external_devices where computer_name = @computer order by id",
                    ("@computer", _ComputerName));
                using DbDataReader reader = command.ExecuteReader();
                // Columns are read by ordinal from the select above; device_type is cast to the
                // enum unchecked, and a null options column becomes a null Base64Options.
                while (reader.Read())
                    _ExternalDevices.Add(new ExternalDeviceInfo
                    {
                        ExternalDeviceId = reader.GetInt32(0),
                        ExternalDeviceName = reader.GetString(1),
                        ExternalDeviceType = (ExternalDeviceType)reader.GetInt32(2),
                        ResultAssociationTypeId = reader.GetInt32(3),
                        Base64Options = reader.IsDBNull(4) ? null : reader.GetString(4)
                    });
                return true;
            }
            catch (Exception ex)
            {
                lastException = ex;
                return false;
            }
        }

        public bool GetOptionsByExternalDeviceId(int _ExternalDeviceId, out string _ExternalDeviceName, out string _OptionsBase64)
        {
            _ExternalDeviceName = string.Empty;
            _OptionsBase64 = string.Empty;
            try
            {
                using DbConnection connection = Open();
                using DbCommand command = Command(connection, "select name, options from external_devices where id = @id", ("@id", _ExternalDeviceId));
                using DbDataReader reader = command.ExecuteReader();
                // A missing row is turned into an exception so it takes the same path as a
                // database error: the catch stores it and the method returns false.
                if (!reader.Read())
                    throw new Exception($"Устройство с идентификатором {_ExternalDeviceId} не найдено");
                _ExternalDeviceName = reader.GetString(0);
                _OptionsBase64 = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                return true;
            }
            catch (Exception ex)
            {
                lastException = ex;
                return false;
            }
        }

        public bool GetOrderContainerInfoByNumber(string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo)
        {
            _OrderContainerInfo = new OrderContainerInfo();
            try
            {
                using DbConnection connection = Open();
                // If several containers share a number, the one with the lowest id is taken, since
                // ReadContainers orders by id.
                List<OrderContainerInfo> containers = ReadContainers(connection, "number = @value", _OrderContainerNumber);
                if (containers.Count == 0)
                    throw new Exception($"Контейнер с номером '{_OrderContainerNumber}' не найден");
                _OrderContainerInfo = containers[0];
                return true;
            }
            catch (Exception ex)
            {
                lastException = ex;
                return false;
            }
        }

        public bool GetAllOrderContainers(int _ExternalDeviceTypeId, out List<OrderContainerInfo> _OrderContainersInfo)
        {
            _OrderContainersInfo = new List<OrderContainerInfo>();
            try
            {
                using DbConnection connection = Open();
                _OrderContainersInfo = ReadContainers(connection, "device_type = @value", _ExternalDeviceTypeId);
                return true;
            }
            catch (Exception ex)
            {
                lastException = ex;
                return false;
            }
        }

        /// <summary>
        /// Nothing is committed until every value row is inserted. An exception before Commit
        /// leaves the transaction to be rolled back when it is disposed, so no result row stays
        /// without its values. Unlike the other methods, this one also writes the failure to the
        /// log.
        /// </summary>
        public bool SaveResults(int _ExternalDeviceId, string _SerializedResult, ExternalDeviceResults? _ParsedResults)
        {
            try
            {
                using DbConnection connection = Open();
                using DbTransaction transaction = connection.BeginTransaction();
                using DbCommand command = Command(connection, InsertResultSql,
                    ("@device", _ExternalDeviceId),
                    ("@author", labTestAuthorLogin),
                    // drivers' Pack() can pad the text with NUL characters, which a text column rejects
                    ("@serialized", (_SerializedResult ?? string.Empty).Replace("\0", "")),
                    ("@identifier", _ParsedResults?.Identifier),
                    ("@text", _ParsedResults?.Text));
                command.Transaction = transaction;
                // The insert statement returns the new row's id as its scalar, and that id links
                // each value row below to the result.
                int resultId = Convert.ToInt32(command.ExecuteScalar());

                // With null parsed results only the result row is written, with its identifier and
                // text stored as database nulls.
                foreach (ExternalDeviceRateResult value in _ParsedResults?.ExternalDeviceRateValues ?? new List<ExternalDeviceRateResult>())
                {
                    using DbCommand valueCommand = Command(connection,
                        "insert into result_values (result_id, rate_id, code, value) values (@result, @rate, @code, @value)",
                        ("@result", resultId), ("@rate", value.RateId), ("@code", value.ExternalDeviceRateCode), ("@value", value.ExternalDeviceRateValue));
                    // Each value command is attached to the transaction so its row commits or
                    // rolls back together with the result row.
                    valueCommand.Transaction = transaction;
                    valueCommand.ExecuteNonQuery();
                }
                transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                lastException = ex;
                Logger.SaveMessage(LogMessageType.Error, "Не удалось сохранить результаты: " + ex.Message);
                return false;
            }
        }

        // containers matching the condition, with their rate ids and product ids
        private List<OrderContainerInfo> ReadContainers(DbConnection _Connection, string _Condition, object _Value)
        {
            var containers = new List<OrderContainerInfo>();
            // The condition text is spliced into the SQL and its value bound as @value; the using
            // block closes this reader before the id queries below reuse the same connection.
            using (DbCommand command = Command(_Connection, $"select {ContainerColumns} from order_containers where {_Condition} order by id", ("@value", _Value)))
            using (DbDataReader reader = command.ExecuteReader())
                while (reader.Read())
                    containers.Add(new OrderContainerInfo
                    {
                        OrderContId = reader.GetInt32(0),
                        OrderConNum = reader.GetString(1),
                        PatientId = reader.GetInt32(2),
                        PatientSName = reader.GetString(3),
                        PatientName = reader.GetString(4),
                        PatientMName = reader.IsDBNull(5) ? null : reader.GetString(5),
                        PatientBirthdate = reader.GetDateTime(6),
                        PatientSex = reader.GetString(7),
                        OrderDate = reader.GetDateTime(8),
                        OrderContFillDate = reader.IsDBNull(9) ? null : reader.GetDateTime(9),
                        BioId = reader.GetInt32(10),
                        ContId = reader.GetInt32(11),
                        RateIdList = new List<int>(),
                        ProductContainers = new List<OrderContainerProductInfo>()
                    });

            // Each container costs two more queries, so three matching containers mean one select
            // plus six id selects.
            foreach (OrderContainerInfo container in containers)
            {
                container.RateIdList = ReadIds(_Connection, "select rate_id from order_container_rates where order_container_id = @id order by rate_id", container.OrderContId);
                container.ProductContainers = ReadIds(_Connection, "select prod_id from order_container_products where order_container_id = @id order by prod_id", container.OrderContId)
                    .Select(x => new OrderContainerProductInfo { ProdId = x }).ToList();
            }
            return containers;
        }

        /// <summary>
        /// Runs a single-column query for one container id and collects the integers in the order
        /// the query gives.
        /// </summary>
        private List<int> ReadIds(DbConnection _Connection, string _Sql, int _ContainerId)
        {
            var ids = new List<int>();
            using DbCommand command = Command(_Connection, _Sql, ("@id", _ContainerId));
            using DbDataReader reader = command.ExecuteReader();
            while (reader.Read())
                ids.Add(reader.GetInt32(0));
            return ids;
        }

        /// <summary>
        /// Returns an open connection that the caller owns and disposes through its using
        /// declaration.
        /// </summary>
        private DbConnection Open()
        {
            DbConnection connection = CreateConnection();
            connection.Open();
            return connection;
        }

        private static DbCommand Command(DbConnection _Connection, string _Sql, params (string Name, object? Value)[] _Parameters)
        {
            DbCommand command = _Connection.CreateCommand();
            command.CommandText = _Sql;
            foreach (var (name, value) in _Parameters)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = name;
                parameter.Value = value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }
    }
}
