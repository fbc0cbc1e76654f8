/*
 * Checks how the program starts and serves. It covers a new project copied from the template,
 * reopening an existing project and the banner printed, and listening on loopback only. It also
 * covers static files from the forms folder with their content types, and the session rules that
 * answer requests without a valid prefix with the logout page. The fixture is one program on a
 * fresh project whose password is still empty; two tests start further instances of their own.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Xunit;

public class StartTests : IClassFixture<ConsoleProcess>
{
    readonly ConsoleProcess console;
    public StartTests(ConsoleProcess console) { this.console = console; }

    [Fact]
    public void NewProjectIsCreatedFromTheTemplateAndServed()
    {
        foreach (string dir in new[] { "tasks", "www", "hst" }) Assert.True(Directory.Exists(console.Project + dir));
        foreach (string file in new[] { "tasks.xml", "tagl.txt", "project.xml" })
            Assert.Equal(File.ReadAllText(ConsoleProcess.Forms + "template/" + file), console.Read(file));
        Assert.Contains("Новый Проект " + console.Project, console.Output.ToString());
        Assert.Contains("tasklogic.html", console.Get("/"));

        // The forms path and project path have no trailing slash, to show both still work. The
        // project lies inside the fixture's folder, so it is removed with it.
        using (var bare = ConsoleProcess.Start("-f", ConsoleProcess.Forms.TrimEnd('/'), "-n", console.Project + "bare"))
        {
            Assert.True(File.Exists(console.Project + "bare/project.xml"));
            // A fresh project has no password, so any password logs on.
            Assert.Contains("<p>OK</p>", bare.Post("/logon.html", "pass", "x"));
        }
        // The first instance has been disposed before -p reopens the same folder.
        using (var bare = ConsoleProcess.Start("-p", console.Project + "bare", "-f", ConsoleProcess.Forms))
            Assert.Contains("<p>OK</p>", bare.Post("/logon.html", "pass", "x"));
    }

    [Fact]
    public void ExistingProjectStartsWithBannerAndMenu()
    {
        using var existing = ConsoleProcess.Start("-p", console.Project, "-f", ConsoleProcess.Forms);
        string output = existing.Output.ToString();
        Assert.Contains("GPL 3", output);
        Assert.Contains("Проект " + console.Project, output);
        Assert.Contains("Веб итерфейс http://localhost:" + existing.Port + "/", output);
        Assert.Contains("OK", existing.Post("/logon.html", "pass", "pw"));
        // Every non-loopback IPv4 address of this machine must refuse the port, so the program
        // listens on loopback only; with no such address the loop checks nothing.
        var outside = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        foreach (IPAddress address in outside) Assert.Throws<SocketException>(() => new TcpClient().Connect(address, existing.Port));
    }

    [Fact]
    public void FormsFolderIsServedWithContentTypes()
    {
        string menu = console.Get("/");
        Assert.StartsWith("HTTP/1.1 200 OK", menu);
        Assert.Contains("Content-Type: text/html", menu);
        Assert.EndsWith(File.ReadAllText(ConsoleProcess.Forms + "index.htm"), menu);
        Assert.Contains("Content-Type: application/json", console.Get("/package.json"));
        Assert.Contains("Content-Type: text/css", console.Get("/node_modules/mxgraph/javascript/src/css/common.css"));
        Assert.StartsWith("HTTP/1.1 404", console.Get("/nothing.png"));
        // A path that climbs out of the forms folder is refused with 400 instead of being served.
        Assert.StartsWith("HTTP/1.1 400", console.Get("/../project.xml"));
    }

    [Fact]
    public void LogonGivesSessionWhilePasswordIsEmpty()
    {
        string answer = console.Post("/logon.html", "pass", "anything");
        Assert.Contains("<p>OK</p>", answer);
        // The session number here has 16 digits.
        Assert.Matches(@"systemcid\d{16}/index.htm", answer);
    }

    [Fact]
    public void SessionServesPagesUntilLogout()
    {
        string logout = File.ReadAllText(ConsoleProcess.Forms + "logout.html");
        string session = console.Logon();
        Assert.Contains("tasklogic.html", console.Get(session + "index.htm"));
        // Creates guarded.xml under a valid session so that later writes to it without a session
        // can be checked.
        console.Post(session + "newtask.htm", "name", "guarded", "tasktype", "timer", "dll", "");
        // A made-up session number, or no prefix at all, is answered with the logout page, and the
        // posted changes do not reach the files.
        Assert.EndsWith(logout, console.Post("/systemcid1234/guarded.task", "interval", "5"));
        Assert.EndsWith(logout, console.Post("/newtask.htm", "name", "open", "tasktype", "timer", "dll", ""));
        Assert.EndsWith(logout, console.Get("/security.html"));
        Assert.DoesNotContain("interval", console.Read("tasks/guarded.xml"));
        Assert.False(File.Exists(console.Project + "tasks/open.xml"));
        Assert.EndsWith(logout, console.Get("/systemcid1234/index.htm"));
        // After logout, the same prefix is also answered with the logout page.
        Assert.EndsWith(logout, console.Get(session + "logout.html"));
        Assert.EndsWith(logout, console.Get(session + "index.htm"));
    }
}
