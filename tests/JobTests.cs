using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using Xunit;

// Each test makes its own database and starts the SQL Server stand-in on a free port, then runs
// the built program from a folder four levels below the one that holds FRPictures/.
public class JobTests : IDisposable
{
    static readonly string bin = AppContext.BaseDirectory;
    readonly string root = Directory.CreateTempSubdirectory().FullName;
    readonly string runDir;
    readonly string database;
    readonly int port;
    readonly Process stub;

    public JobTests()
    {
        runDir = Directory.CreateDirectory(Path.Combine(root, "a", "b", "c", "d")).FullName;
        Directory.CreateDirectory(Path.Combine(root, "FRPictures"));
        database = "Data Source=" + Path.Combine(root, "xxxAttendanceData.db") + ";Pooling=False";
        // bin is the test output folder; climbing four folders from it reaches src/schema.sql.
        Sql(File.ReadAllText(Path.Combine(bin, "../../../../src/schema.sql")));
        string[][] employees = { new[] { "1300", "1300", "OK" }, new[] { "1200", "1200", "OK" }, new[] { "1400", "1400", "TODELETE" }, new[] { "1500", "9", "OK" }, new[] { "150", "150", "OK" } };
        foreach (string[] e in employees)
        {
            Sql("insert into employee values (@p0, @p1, @p2, '1')", e);
        }
        string[][] hr = { new[] { "150", "77", "Ann", "1", "S150" }, new[] { "42", "88", "Bob", "0", "S42" }, new[] { "X7", "99", "Cid", "0", "S7" }, new[] { "0", "55", "Dan", "0", "S0" } };
        foreach (string[] e in hr)
        {
            Sql("insert into employeehr values (@p0, @p1, @p2, @p3, @p4)", e);
        }
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        stub = Start("SqlServerStub.dll", root, "FR", "pw", port.ToString());
        stub.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        stub.Kill();
        stub.WaitForExit();
        Directory.Delete(root, true);
    }

    string Sql(string text, params string[] values)
    {
        using var conn = new SqliteConnection(database);
        conn.Open();
        var cmd = new SqliteCommand(text, conn);
        for (int i = 0; i < values.Length; i++)
        {
            cmd.Parameters.AddWithValue("@p" + i, values[i]);
        }
        return Convert.ToString(cmd.ExecuteScalar());
    }

    Process Start(string dll, params string[] args)
    {
        return Process.Start(new ProcessStartInfo("dotnet", args.Prepend(Path.Combine(bin, dll))) { WorkingDirectory = runDir, RedirectStandardOutput = true });
    }

    string Run(string catalog, params string[] args)
    {
        File.WriteAllText(Path.Combine(runDir, "setting.ini"), "mainip=127.0.0.1," + port + "\nmainsc=" + catalog + "\nmainid=FR\nmainpw=pw\n");
        Process program = Start("FaceManagement.dll", args);
        // Reading all output before WaitForExit keeps the child from blocking on a full redirected
        // pipe.
        string output = program.StandardOutput.ReadToEnd();
        program.WaitForExit();
        Assert.Equal(0, program.ExitCode);
        return output;
    }

    static string[] Rows(string output)
    {
        return output.Split('\n').Where(line => line.Contains('\t')).ToArray();
    }

    [Fact]
    public void GetXEmployeeListsEmployeesWithoutHrRecordInEitherOrder()
    {
        // Only 1200 and 1300 are listed, in opposite orders for -1 and the default 1.
        Assert.EndsWith("-Successful\n\n\n1200\n1300\n", Run("xxxAttendanceData", "getXEmployee", "-1"));
        Assert.EndsWith("-Successful\n\n\n1300\n1200\n", Run("xxxAttendanceData", "getXEmployee"));
    }

    [Fact]
    public void DelXEmployeeClearsOnlyTheNamedResignation()
    {
        Run("xxxAttendanceData", "delXEmployee", "1200");
        // Sql gives "" for NULL or DBNull, so the named row's resigned must be empty or NULL.
        Assert.Equal("", Sql("select resigned from employee where emp_id = '1200'"));
        Assert.Equal("1111", Sql("select group_concat(resigned, '') from employee where emp_id <> '1200'"));
    }

    [Fact]
    public void GetEmpCardNoFollowsCardAndIdNumberRules()
    {
        // Expected: 150, which also has an employee row, shows its id as the second field, while
        // the others show their fifth hr field. With whcardno 0, 42 becomes card 0000000042, while
        // X7 and 0 keep their hr cards, padded to ten digits.
        Assert.Equal(new[] { "150\t150\t0000000077\tAnn", "42\tS42\t0000000042\tBob", "X7\tS7\t0000000099\tCid", "0\tS0\t0000000055\tDan" }, Rows(Run("xxxAttendanceData", "getEmpCardNo")));
        // With whcardno 1, Bob's card comes from the hr value 88 instead of his id.
        Assert.Equal("42\tS42\t0000000088\tBob", Rows(Run("xxxAttendanceData", "getEmpCardNo", "1"))[1]);
    }

    [Fact]
    public void GetEmpCardNoWithPhotosMatchesEmpIdOrSecId()
    {
        File.WriteAllText(Path.Combine(root, "FRPictures", "150.jpg"), "");
        File.WriteAllText(Path.Combine(root, "FRPictures", "S7.jpg"), "");
        File.WriteAllText(Path.Combine(root, "FRPictures", "42.png"), "");
        // Pictures match by emp id (150.jpg) or by the fifth hr field (S7.jpg); 42.png does not
        // count, so Bob is left out.
        Assert.Equal(new[] { "150\t150\t0000000077\tAnn", "X7\tS7\t0000000099\tCid" }, Rows(Run("xxxAttendanceData", "getEmpCardNo", "0", "true")));
    }

    [Fact]
    public void DatabaseNoneIsNotQueried()
    {
        foreach (string command in new[] { "getXEmployee", "delXEmployee", "getEmpCardNo" })
        {
            string output = Run("NONE", command);
            // For catalog NONE each job must print this message and no tab rows.
            Assert.Contains("No database defined", output);
            Assert.Empty(Rows(output));
        }
    }
}
