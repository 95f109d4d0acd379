using System.Diagnostics;
using Xunit;

namespace SnowflakeConnector.Tests;

// Starts the stand-in Snowflake server and runs the built program against it, as a user does.
public class StandIn : IDisposable
{
    /// <summary>
    /// Port 0 lets the server pick a free port, and the user and password given here are the values
    /// its login handler compares against.
    /// </summary>
    readonly Process server = Start("dotnet", Built("stubs/SnowflakeServer") +
        "SnowflakeServer.dll --urls http://127.0.0.1:0 --SNOWFLAKE_USER DEMO_USER --SNOWFLAKE_PASSWORD secret");

    public StandIn()
    {
        string line;
        while (!(line = server.StandardOutput.ReadLine()).Contains("Now listening on: ")) { }
        // Draining the rest of the output in the background keeps the server from blocking on a
        // full pipe.
        _ = server.StandardOutput.ReadToEndAsync();
        Environment.SetEnvironmentVariable("SNOWFLAKE_URL", line.Split("on: ")[1]);
        Environment.SetEnvironmentVariable("SNOWFLAKE_ACCOUNT", "demo");
    }

    // Each project builds into bin/<configuration>/net10.0 of its own folder.
    static string Built(string project) => AppContext.BaseDirectory.Replace("tests/bin", project + "/bin");

    static Process Start(string file, string arguments) =>
        Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardInput = true, RedirectStandardOutput = true });

    // The program ends on Console.ReadKey, which needs a terminal: script gives it one, and the key.
    public string RunProgram(string password)
    {
        // The program is started after this line, so it inherits this password from the test
        // process's environment.
        Environment.SetEnvironmentVariable("SNOWFLAKE_PASSWORD", password);
        using var program = Start("script", $"-qec \"dotnet {Built("src")}SnowflakeConnector.dll\" /dev/null");
        program.StandardInput.Write("x");
        program.StandardInput.Close();
        // This returns once the program exits and closes its output, which happens only after it
        // has read the key.
        return program.StandardOutput.ReadToEnd();
    }

    /// <summary>
    /// The server would otherwise keep running after the tests finish.
    /// </summary>
    public void Dispose() => server.Kill();
}

public class ProgramTests(StandIn standIn) : IClassFixture<StandIn>
{
    [Fact]
    public void ConnectsFillsEmployeesAndListsCustomers()
    {
        var output = standIn.RunProgram("secret");

        Assert.Contains("✅ Connected to Snowflake!", output);
        Assert.Contains("✅ Table EMPLOYEES created.", output);
        Assert.Contains("✅ Data inserted into EMPLOYEES table.", output);
        Assert.Contains("reader: 1 | reader: Customer#000000001 | reader: 1 Elm St | reader: 15 | reader: 10-100-100-1000 | " +
            "reader: 711.56 | reader: BUILDING | reader: made up | ", output);
        Assert.Contains("Press any key to exit...", output);
    }

    [Fact]
    public void WrongPasswordPrintsTheServersReason()
    {
        var output = standIn.RunProgram("wrong");

        Assert.Contains("❌ Error: One or more errors occurred. (Error: Incorrect username or password was specified. " +
            "SqlState: 08006, VendorCode: 390100", output);
        Assert.DoesNotContain("Connected", output);
    }
}
