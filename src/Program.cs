/*
 * Connects to Snowflake with a connection string built from environment variables plus a fixed
 * role, warehouse, database and schema, then creates an EMPLOYEES table, fills it and prints up to
 * 100 CUSTOMER rows. Every step shares the one connection opened in Main, and each helper creates
 * and disposes its own command per statement. Inserts run only when table creation reports
 * success. Creation and insert errors are caught and printed inside their helpers, so the CUSTOMER
 * query still runs; other failures reach Main's catch, and the program waits for a key before
 * exiting either way.
 */
using Snowflake.Data.Client;

namespace SnowflakeConnector;

class Program
{
    static async Task Main(string[] args)
    {
        // Use Environment variables or replace with your actual credentials
        var account = Environment.GetEnvironmentVariable("SNOWFLAKE_ACCOUNT") ?? "<account-identifier>";
        var user = Environment.GetEnvironmentVariable("SNOWFLAKE_USER") ?? "DEMO_USER";
        var password = Environment.GetEnvironmentVariable("SNOWFLAKE_PASSWORD") ?? "<password>";
        var role = "ACCOUNTADMIN";
        var warehouse = "COMPUTE_WH";
        var database = "SNOWFLAKE_SAMPLE_DATA";
        var schema = "TPCH_SF100";
        // SNOWFLAKE_URL, e.g. http://127.0.0.1:5000, points the client at another server.
        var url = Environment.GetEnvironmentVariable("SNOWFLAKE_URL") is string server ? new Uri(server) : null;

        var connectionString = $"account={account};" +
                               $"user={user};" +
                               $"password={password};" +
                               $"role={role};" +
                               $"warehouse={warehouse};" +
                               $"db={database};" +
                               $"schema={schema}" +
                               (url == null ? "" : $";host={url.Host};port={url.Port};scheme={url.Scheme}");

        try
        {
            using var conn = new SnowflakeDbConnection();
            conn.ConnectionString = connectionString;
            await conn.OpenAsync();

            Console.WriteLine("✅ Connected to Snowflake!");

            if (await TryCreateTable(conn))
                await TryInsertData(conn);

           // This reads CUSTOMER from the schema named in the connection string, not the EMPLOYEES
           // rows written above.
           await QueryDataAsync(conn, "SELECT * FROM CUSTOMER LIMIT 100;" );
        }
        catch (Exception ex)
        {
            // Prefers the inner exception's message whenever one is attached.
            Console.WriteLine("❌ Error: " + (ex.InnerException == null ? ex.Message : ex.InnerException.Message));
        }
        finally
        {
            Console.WriteLine("Press any key to exit...");
            Console.ReadKey();
        }
    }

    /// <summary>
    /// CREATE OR REPLACE drops any existing EMPLOYEES table with its rows, so repeated runs start
    /// from an empty table. A false result makes Main skip the inserts.
    /// </summary>
    private static async Task<bool> TryCreateTable(SnowflakeDbConnection conn)
    {
        try
        {
            await ExecuteNonQueryAsync(conn, @"
                    CREATE OR REPLACE TABLE EMPLOYEES (
                        ID INT PRIMARY KEY,
                        NAME STRING,
                        DEPARTMENT STRING
                    )");

            Console.WriteLine("✅ Table EMPLOYEES created.");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("❌ [TryCreateTable] || Error : " + ex.Message);
            return false;
        }
    }

    private static async Task TryInsertData(SnowflakeDbConnection conn)
    {
        try
        {
            // No transaction is opened here, so if a later insert fails, the earlier rows stay and
            // only the error message is printed.
            await ExecuteNonQueryAsync(conn, "INSERT INTO EMPLOYEES (ID, NAME, DEPARTMENT) VALUES (1, 'Alice', 'HR')");
            await ExecuteNonQueryAsync(conn, "INSERT INTO EMPLOYEES (ID, NAME, DEPARTMENT) VALUES (2, 'Bob', 'IT')");
            await ExecuteNonQueryAsync(conn, "INSERT INTO EMPLOYEES (ID, NAME, DEPARTMENT) VALUES (3, 'Charlie', 'Finance')");

            Console.WriteLine("✅ Data inserted into EMPLOYEES table.");
        }
        catch (Exception ex)
        {
            Console.WriteLine("❌ [TryInsertData] || Error : " + ex.Message);
        }
    }

    private static async Task ExecuteNonQueryAsync(SnowflakeDbConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task QueryDataAsync(SnowflakeDbConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = await cmd.ExecuteReaderAsync();

        Console.WriteLine("\n📋  Table Data:");
        while (await reader.ReadAsync())
        {
            string str = "";
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // Each column is prefixed and followed by a separator, so a row with values 1
                    // and X prints "reader: 1 | reader: X | ".
                    str+=$"reader: {reader[i]} | ";
                }
            Console.WriteLine(str);
        }
    }


}
