/*
 * Checks the security pages of a logged-on session: runtime settings, the developer password, user
 * groups, users and the background task pages. Each test posts forms and then reads the saved
 * project.xml or tasks.xml back from disk. The class fixture shares one program and one project
 * across the tests. The constructor logs on again for every test instance, so each test gets its
 * own session prefix.
 */
using System.Xml;
using Xunit;

public class SecurityTests : IClassFixture<ConsoleProcess>
{
    readonly ConsoleProcess console;
    readonly string session;
    /// <summary>
    /// Logon's default password "pw" matches the developer password that the first test sets, so
    /// sessions still open in the shared project after it is set.
    /// </summary>
    public SecurityTests(ConsoleProcess console) { this.console = console; session = console.Logon(); }

    /// <summary>
    /// Reloads project.xml on every call, so each assertion sees what the program last wrote.
    /// </summary>
    XmlNode Runtime()
    {
        var project = new XmlDocument();
        project.LoadXml(console.Read("project.xml"));
        return project.SelectSingleNode("/project/runtime");
    }

    [Fact]
    public void SettingsAndDeveloperPasswordAreSaved()
    {
        console.Post(session + "security.html", "rtsecenabled", "1");
        // Fields are posted one at a time, and the second page still shows value 1, so a setting
        // left out of a post keeps its saved value.
        string page = console.Post(session + "security.html", "sessiontimeout", "45");
        Assert.Contains("<p>OK</p>", page);
        Assert.Contains("value=\"1\"", page);
        Assert.Contains("value=\"45\"", page);
        Assert.Equal("1", Runtime().SelectSingleNode("secenabled").InnerText);
        Assert.Equal("45", Runtime().SelectSingleNode("sessiontimeout").InnerText);

        console.Post(session + "security.html", "devpassword", "pw");
        // The stored value differs from the plain password, and the page shows it as the hash;
        // from then on only the matching password logs on.
        string hash = Runtime().OwnerDocument.SelectSingleNode("/project/development/password").InnerText;
        Assert.NotEqual("pw", hash);
        Assert.Contains("Хеш пароля разработчика: " + hash, console.Get(session + "security.html"));
        Assert.Contains("<p>OK</p>", console.Post("/logon.html", "pass", "pw"));
        Assert.Contains("Неверный пароль", console.Post("/logon.html", "pass", "other"));
        // A session POST with an empty body gets the invalid-request answer.
        Assert.Contains("Неверный запрос", console.Http("POST", session + "security.html"));
    }

    [Fact]
    public void GroupsAreAddedListedAndDeleted()
    {
        Assert.Contains("OK", console.Post(session + "securitygredit.html", "name", "operators", "accesslevel", "1", "defpage", "main.html"));
        // Posting the same name again updates that group, so exactly one node remains, and the
        // list shows access level 2.
        console.Post(session + "securitygredit.html", "name", "operators", "accesslevel", "2", "defpage", "main.html");
        Assert.Single(Runtime().SelectNodes("group[@name='operators']"));
        Assert.Matches(@"selectgroup\(this,\d+\)""><td>operators</td><td>2</td><td>main.html</td>", console.Get(session + "security.html"));
        Assert.DoesNotContain("<td>operators</td>", console.Post(session + "security.html", "delgroup", "operators"));
        Assert.Null(Runtime().SelectSingleNode("group[@name='operators']"));
    }

    [Fact]
    public void UsersAreAddedOpenedListedAndDeleted()
    {
        console.Post(session + "securitygredit.html", "name", "admins", "accesslevel", "9", "defpage", "a.html");
        // The admins group is created first so the user form lists it as an option.
        string form = console.Post(session + "securityuseredit.html", "name", "ivan", "mygroup", "admins", "pass", "secret", "contact", "ivan@mail", "fullname", "Иван Петров");
        Assert.Contains("<p>OK</p>", form);
        Assert.Contains("<option value=\"admins\">admins</option>", form);
        string hash = Runtime().SelectSingleNode("user[@name='ivan']/pass").InnerText;
        Assert.NotEqual("secret", hash);
        // An empty pass keeps the stored hash while the other fields change.
        console.Post(session + "securityuseredit.html", "name", "ivan", "mygroup", "admins", "pass", "", "contact", "+7 900", "fullname", "Иван Петров");
        Assert.Equal(hash, Runtime().SelectSingleNode("user[@name='ivan']/pass").InnerText);

        // The user name to open is passed between ampersands in the query.
        string opened = console.Get(session + "securityuseredit.html?&ivan&");
        Assert.Contains("value=\"+7 900\"", opened);
        Assert.Contains("value=\"Иван Петров\"", opened);
        Assert.Matches(@"selectuser\(this,\d+\)""><td>ivan</td><td>admins</td><td>\+7 900</td><td>Иван Петров</td>", console.Get(session + "security.html"));
        console.Post(session + "security.html", "deluser", "ivan");
        Assert.Null(Runtime().SelectSingleNode("user[@name='ivan']"));
    }

    [Fact]
    public void BackgroundTasksAreShownAndSaved()
    {
        // Each key is both a page name and a bgtask name in tasks.xml; each value holds the field,
        // value pairs sent as the form.
        var fields = new Dictionary<string, string[]>
        {
            ["webserver"] = new[] { "port", "8080", "enabled", "1" },
            ["storage"] = new[] { "connectionstring", "Host=localhost;Database=scada" },
            ["mailclient"] = new[] { "server", "mail.local", "port", "25", "user", "u", "password", "p", "enabled", "1" },
            ["telegrambot"] = new[] { "token", "123:abc", "enabled", "1" },
            ["sms"] = new[] { "port", "/dev/ttyS0" },
        };
        foreach (var task in fields)
        {
            string page = console.Post(session + task.Key + ".html", task.Value);
            Assert.Contains("<p>OK</p>", page);
            var tasks = new XmlDocument();
            tasks.LoadXml(console.Read("tasks.xml"));
            XmlNode entry = tasks.SelectSingleNode("/tasks/bgtask[name='" + task.Key + "']");
            for (int i = 0; i < task.Value.Length; i += 2)
            {
                Assert.Equal(task.Value[i + 1], entry.SelectSingleNode(task.Value[i]).InnerText);
                // The enabled flag is not rendered as a value attribute, so only the other fields
                // are looked up in the page.
                if (task.Value[i] != "enabled") Assert.Contains("value=\"" + task.Value[i + 1] + "\"", page);
            }
            // A page posted without enabled stores 0 for it.
            if (!task.Value.Contains("enabled")) Assert.Equal("0", entry.SelectSingleNode("enabled").InnerText);
            // The page shows the saved flag through a script comparison with "1".
            Assert.Contains("\"" + entry.SelectSingleNode("enabled").InnerText + "\" == \"1\"", console.Get(session + task.Key + ".html"));
        }
    }
}
