// Stand-in for the Snowflake service: speaks the part of its protocol that Snowflake.Data uses, runs SQL in DuckDB.
using System.Globalization;
using System.Text.Json;
using DuckDB.NET.Data;

var app = WebApplication.Create(args);
var db = new DuckDBConnection("DataSource=:memory:");
db.Open();
Execute(@"ATTACH ':memory:' AS SNOWFLAKE_SAMPLE_DATA;
CREATE SCHEMA SNOWFLAKE_SAMPLE_DATA.TPCH_SF100;
USE SNOWFLAKE_SAMPLE_DATA.TPCH_SF100;
CREATE TABLE CUSTOMER (C_CUSTKEY BIGINT, C_NAME VARCHAR, C_ADDRESS VARCHAR,
    C_NATIONKEY INT, C_PHONE VARCHAR, C_ACCTBAL DECIMAL(12,2), C_MKTSEGMENT VARCHAR, C_COMMENT VARCHAR);
INSERT INTO CUSTOMER VALUES
    (1, 'Customer#000000001', '1 Elm St', 15, '10-100-100-1000', 711.56, 'BUILDING', 'made up'),
    (2, 'Customer#000000002', '2 Oak St', 13, '20-200-200-2000', 121.65, 'AUTOMOBILE', 'made up'),
    (3, 'Customer#000000003', '3 Ash St', 1, '30-300-300-3000', 7498.12, 'MACHINERY', NULL)");

// The client logs in twice at once, so each use of the connection takes a lock.
app.MapPost("/session/v1/login-request", (JsonElement body, string databaseName, string schemaName) =>
{
    var data = body.GetProperty("data");
    if (data.GetProperty("LOGIN_NAME").GetString() != app.Configuration["SNOWFLAKE_USER"]
        || data.GetProperty("PASSWORD").GetString() != app.Configuration["SNOWFLAKE_PASSWORD"])
        return Results.Json(new { success = false, code = 390100, message = "Incorrect username or password was specified." });
    // The database and schema are set on the one shared connection, so they hold for every
    // session, unlike Snowflake, where each session keeps its own.
    lock (db) Execute($"USE {databaseName}.{schemaName}");
    return Results.Json(new { success = true, data = new { token = Guid.NewGuid().ToString(), sessionInfo = new { } } });
});

app.MapPost("/queries/v1/query-request", (JsonElement body) =>
{
    var sql = body.GetProperty("sqlText").GetString();
    lock (db)
        try
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            // DuckDB counts inserted rows only through ExecuteNonQuery.
            if (sql.TrimStart().StartsWith("INSERT", StringComparison.OrdinalIgnoreCase))
                return Answer(new[] { new { name = "number of rows inserted", type = "fixed", scale = 0 } },
                    new[] { new[] { cmd.ExecuteNonQuery().ToString() } }, 0x3100);
            using var reader = cmd.ExecuteReader();
            var schema = reader.GetSchemaTable();
            var rowtype = Enumerable.Range(0, reader.FieldCount).Select(i => new
            {
                name = reader.GetName(i),
                type = Type.GetTypeCode(reader.GetFieldType(i)) is >= TypeCode.SByte and <= TypeCode.UInt64 or TypeCode.Decimal ? "fixed" : "text",
                scale = schema.Rows[i]["NumericScale"] as byte? ?? 0
            }).ToArray();
            var rowset = new List<string[]>();
            while (reader.Read())
                rowset.Add(Enumerable.Range(0, reader.FieldCount)
                    .Select(i => reader.IsDBNull(i) ? null : Convert.ToString(reader[i], CultureInfo.InvariantCulture)).ToArray());
            return Answer(rowtype, rowset, 0x1000);
        }
        catch (DuckDBException ex)
        {
            return Results.Json(new { success = false, code = 2003, message = ex.Message, data = new { sqlState = "42000" } });
        }
});

// Telemetry, closing a session and any other call.
app.MapFallback(() => new { success = true });
app.Run();

void Execute(string sql)
{
    using var cmd = db.CreateCommand();
    cmd.CommandText = sql;
    cmd.ExecuteNonQuery();
}

IResult Answer(object rowtype, object rowset, int statementTypeId) =>
    Results.Json(new { success = true, data = new { rowtype, rowset, statementTypeId } });
