using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Connector.Tests;

/// <summary>
/// Runs a built program of the repository (the connector, the API stand-in) as its own process,
/// from a copy of its output folder so that each test has its own settings and files.
/// </summary>
public sealed class ProgramRun : IDisposable
{
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
    private Process? _process;

    public string Folder { get; } = Directory.CreateTempSubdirectory("connector-test-").FullName;
    public string Output { get; private set; } = string.Empty;
    public int ExitCode { get; private set; }

    private ProgramRun(string project)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Connector.slnx")))
            root = Path.GetDirectoryName(root)!;
        var built = Path.Combine(root, project, "bin", Configuration, "net10.0");
        foreach (var file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(Folder, Path.GetRelativePath(built, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    /// <summary>A copy of the connector program, with its settings files as shipped.</summary>
    public static ProgramRun Connector() => new("Connector");

    /// <summary>Starts the meal-planning API stand-in on a free loopback port with its sample data.</summary>
    public static ProgramRun StartMealPlanApi(out string baseUrl)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        baseUrl = $"http://127.0.0.1:{port}/";

        var run = new ProgramRun("stubs/MealPlanApi");
        run._process = Process.Start(new ProcessStartInfo("dotnet", ["MealPlanApi.dll", "--urls", baseUrl])
        {
            WorkingDirectory = run.Folder,
            RedirectStandardOutput = true
        })!;
        run._process.BeginOutputReadLine();
        using var client = new HttpClient();
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                client.GetAsync(baseUrl).GetAwaiter().GetResult();
                return run;
            }
            catch (HttpRequestException)
            {
                Thread.Sleep(200);
            }
        }
        throw new InvalidOperationException("The meal-planning API stand-in did not start.");
    }

    public string PathOf(string file) => Path.Combine(Folder, file);

    /// <summary>Changes a JSON file of the copy (settings, test settings, the stand-in's data).</summary>
    public void EditJson(string file, Action<JsonNode> edit)
    {
        var node = JsonNode.Parse(File.ReadAllText(PathOf(file)))!;
        edit(node);
        File.WriteAllText(PathOf(file), node.ToJsonString());
    }

    /// <summary>Runs the connector with the arguments and waits until the process ends by itself.</summary>
    public ProgramRun Run(string[] args, Dictionary<string, string>? environment = null)
    {
        var startInfo = new ProcessStartInfo("dotnet", ["Connector.dll", .. args])
        {
            WorkingDirectory = Folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
            startInfo.Environment[name] = value;

        using var process = Process.Start(startInfo)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(TimeSpan.FromMinutes(2)), "The connector did not end by itself.");
        Output = stdout.Result + stderr.Result;
        ExitCode = process.ExitCode;
        return this;
    }

    public void Dispose()
    {
        if (_process is { HasExited: false })
            _process.Kill(true);
        _process?.Dispose();
        try
        {
            Directory.Delete(Folder, true);
        }
        catch (IOException)
        {
        }
    }
}
