/*
 * Gives the tests direct SQL access to the test database. Scalar runs one statement on a new
 * connection, and AddDevice and AddContainer insert the rows that the connector and drivers later
 * read. NewId hands out ids that grow from a random start, so rows left by separate runs rarely
 * collide.
 */
using Npgsql;

/// <summary>
/// The tests' own access to the PostgreSQL database that .ci/run creates
/// </summary>
static class Database
{
    /// <summary>
    /// The SIMPLEX_PG environment variable overrides the local default.
    /// </summary>
    public static readonly string ConnectionString = Environment.GetEnvironmentVariable("SIMPLEX_PG")
        ?? "Host=localhost;Username=postgres;Password=postgres;Database=simplex";

    /// <summary>
    /// Starts at a random multiple of 1000 between 1,000,000 and 999,999,000, so separate runs
    /// against the same database rarely reuse ids.
    /// </summary>
    static int lastId = new Random().Next(1000, 1000000) * 1000;

    /// <summary>
    /// Interlocked gives concurrent tests distinct ids; starting from 4321000, the calls return
    /// 4321001, 4321002 and so on.
    /// </summary>
    public static int NewId() => Interlocked.Increment(ref lastId);

    /// <summary>
    /// Returns the first column of the first row, or null when the statement yields no rows; the
    /// polling in ConnectorTests relies on that null.
    /// </summary>
    public static object? Scalar(string _Sql, params (string Name, object? Value)[] _Parameters)
    {
        using var connection = new NpgsqlConnection(ConnectionString);
        connection.Open();
        using var command = new NpgsqlCommand(_Sql, connection);
        foreach (var (name, value) in _Parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command.ExecuteScalar();
    }

    public static void AddDevice(int _Id, string _Name, int _Type, string _Computer, string? _Options) =>
        Scalar("insert into external_devices (id, name, device_type, computer_name, options) values (@id, @name, @type, @computer, @options)",
            ("@id", _Id), ("@name", _Name), ("@type", _Type), ("@computer", _Computer), ("@options", _Options));

    /// <summary>
    /// A container of patient Ivanov Ivan Petrovich ordered for a device type, with its rates; returns its id
    /// </summary>
    public static int AddContainer(string _Number, int _DeviceType, params int[] _RateIds)
    {
        // The fixed patient and order fields are the values the tests assert on. "returning id"
        // hands back the generated container id.
        int id = (int)Scalar("insert into order_containers (number, device_type, patient_id, patient_sname, patient_name, patient_mname, patient_birthdate, patient_sex, order_date, bio_id, cont_id) "
            + "values (@number, @type, 555, 'Ivanov', 'Ivan', 'Petrovich', '1980-01-02', 'Ж', '2024-03-05 09:00', 2, 3) returning id",
            ("@number", _Number), ("@type", _DeviceType))!;
        // Inserts one rate row per given id, then a single product with prod_id 1.
        foreach (int rateId in _RateIds)
            Scalar("insert into order_container_rates (order_container_id, rate_id) values (@id, @rate)", ("@id", id), ("@rate", rateId));
        Scalar("insert into order_container_products (order_container_id, prod_id) values (@id, 1)", ("@id", id));
        return id;
    }
}
