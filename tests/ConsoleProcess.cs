/*
 * Runs the built console program as a child process for end-to-end tests and speaks raw HTTP to it
 * over loopback. Each instance owns a temporary project folder and a free port. It starts the
 * program with both, collects its standard output, and returns only once the port accepts
 * connections and the banner has been printed. Tests then use Http, Get, Post or Logon and check
 * files through Read. Dispose kills the process tree and removes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

// Starts the built program (Program.Main, Server, Client) on a new project of its own and talks HTTP to it.
public class ConsoleProcess : IDisposable
{
    /// <summary>
    /// Found once by climbing from the output folder to the first parent that holds wwwforms; it
    /// ends in a slash so file names can be appended directly.
    /// </summary>
    public static readonly string Forms = FindForms();
    /// <summary>
    /// Unique per instance and ending in a slash; it is passed to the program wherever an argument
    /// is null, and Dispose deletes it.
    /// </summary>
    public readonly string Project = Path.Combine(Path.GetTempPath(), "webconsole-" + Guid.NewGuid().ToString("N")) + "/";
    public readonly int Port;
    public readonly Process Process;
    public readonly StringBuilder Output = new StringBuilder();

    public ConsoleProcess() : this(new[] { "-f", Forms, "-n", null }) { }

    // A null argument stands for the project folder; -t and the port are added.
    public static ConsoleProcess Start(params string[] args) => new ConsoleProcess(args);

    ConsoleProcess(string[] args)
    {
        // Binding port 0 makes the system pick a free loopback port; the listener is stopped again
        // so the program can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WebConsole.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg ?? Project);
        start.ArgumentList.Add("-t");
        start.ArgumentList.Add(Port.ToString());
        Process = Process.Start(start);
        Process.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
        Process.BeginOutputReadLine();
        // Up to 100 tries 100 ms apart, about ten seconds. A refused connection throws and is
        // retried, and an accepted one still waits until the banner is in Output.
        for (int i = 0; i < 100; i++)
        {
            try { using (new TcpClient("127.0.0.1", Port)) if (Output.ToString().Contains("Веб итерфейс")) return; }
            catch (SocketException) { }
            Thread.Sleep(100);
        }
        throw new Exception("the program did not start: " + Output);
    }

    static string FindForms()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "wwwforms"))) dir = dir.Parent;
        return Path.Combine(dir.FullName, "wwwforms") + "/";
    }

    // Sends one request and returns the whole answer: status line, headers and body; the body follows the
    // headers after pause milliseconds.
    public string Http(string method, string path, string body = "", int pause = 0)
    {
        using var client = new TcpClient("127.0.0.1", Port) { ReceiveTimeout = 10000 };
        var stream = client.GetStream();
        byte[] content = Encoding.ASCII.GetBytes(body);
        string head = method + " " + path + " HTTP/1.1\r\nHost: localhost\r\n" +
            (method == "POST" ? "Content-Type: application/x-www-form-urlencoded\r\nContent-Length: " + content.Length + "\r\n" : "") + "\r\n";
        stream.Write(Encoding.ASCII.GetBytes(head));
        // Writing the body separately after pause checks that the server waits for a body that
        // arrives late.
        Thread.Sleep(pause);
        stream.Write(content);
        var answer = new MemoryStream();
        // Reads until the server closes the connection, so the status line, headers and body all
        // come back together.
        stream.CopyTo(answer);
        return Encoding.UTF8.GetString(answer.ToArray());
    }

    public string Get(string path) => Http("GET", path);

    public string Post(string path, params string[] fields) => Http("POST", path, Form(fields));

    // name, value, name, value ... as a browser encodes a form
    public static string Form(params string[] fields)
    {
        var pairs = new List<string>();
        // Only values are escaped, names go in as given; for example, Form("pass", "a b") gives
        // "pass=a%20b".
        for (int i = 0; i < fields.Length; i += 2) pairs.Add(fields[i] + "=" + Uri.EscapeDataString(fields[i + 1]));
        return string.Join("&", pairs);
    }

    // Logs on and returns the session's prefix, /systemcid<SID>/
    public string Logon(string password = "pw")
    {
        string answer = Post("/logon.html", "pass", password);
        // For example, an answer containing "systemcid1234/" gives "/systemcid1234/"; with no
        // match the group is empty and the result is "/systemcid/".
        return "/systemcid" + Regex.Match(answer, @"systemcid(\d+)/").Groups[1].Value + "/";
    }

    public string Read(string file) => File.ReadAllText(Project + file);

    public void Dispose()
    {
        if (!Process.HasExited) Process.Kill(true);
        Process.WaitForExit();
        if (Directory.Exists(Project)) Directory.Delete(Project, true);
    }
}
