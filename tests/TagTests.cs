/*
 * Checks the tag list in tagl.txt through the tag pages: adding, changing and deleting tags by
 * line number, the list rows, and the search for where a tag is used. Each tag is one
 * tab-separated line of name, type, size, save flag, default and description. Tests find their own
 * line in the shared file instead of assuming its position.
 */
using Xunit;

public class TagTests : IClassFixture<ConsoleProcess>
{
    readonly ConsoleProcess console;
    readonly string session;
    public TagTests(ConsoleProcess console) { this.console = console; session = console.Logon(); }

    string Edit(params string[] fields) => console.Post(session + "tagedit.html", fields);

    /// <summary>
    /// ind 0 adds a new tag instead of replacing a line.
    /// </summary>
    string[] Add(string name, string descr) =>
        new[] { "ind", "0", "name", name, "type", "int", "size", "1", "save", "0", "def", "5", "descr", descr };

    [Fact]
    public void TagsAreListedWithRowsThatSelect()
    {
        Assert.Contains("OK", Edit(Add("listed", "Давление")));
        int number = File.ReadAllLines(console.Project + "tagl.txt").ToList().IndexOf("listed\tint\t1\t0\t5\tДавление") + 1;
        Assert.Contains("<tr onclick =\"selecttag(this," + (number - 1) + ")\"><td>" + number + "</td><td>listed</td><td>int</td><td>1</td><td>0</td><td>5</td><td>Давление</td></tr>",
            console.Get(session + "tags.html"));
    }

    [Fact]
    public void TagIsAddedAndChangedByNumber()
    {
        Assert.Contains("<p>OK</p>", Edit(Add("added", "")));
        int number = File.ReadAllLines(console.Project + "tagl.txt").ToList().IndexOf("added\tint\t1\t0\t5\t") + 1;
        // ind set to a line number replaces that line in place.
        Assert.Contains("<p>OK</p>", Edit("ind", number.ToString(), "name", "changed", "type", "string", "size", "2", "save", "1", "def", "7", "descr", "x"));
        Assert.Equal("changed\tstring\t2\t1\t7\tx", File.ReadAllLines(console.Project + "tagl.txt")[number - 1]);
        // A post that lacks fields is refused with the format message.
        Assert.Contains("Неверный формат", Edit("ind", "0", "name", "short"));
        // The body arrives 300 ms after the headers and is still read and saved.
        Assert.Contains("<p>OK</p>", console.Http("POST", session + "tagedit.html", ConsoleProcess.Form(Add("late", "")), 300));
        Assert.Contains("late\tint\t1\t0\t5\t", console.Read("tagl.txt"));
    }

    [Fact]
    public void TagIsDeletedByNumber()
    {
        Edit(Add("deleted", ""));
        var lines = File.ReadAllLines(console.Project + "tagl.txt").ToList();
        string answer = Edit("del", (lines.IndexOf("deleted\tint\t1\t0\t5\t") + 1).ToString());
        Assert.Contains("<p>OK</p>", answer);
        Assert.DoesNotContain("deleted\t", console.Read("tagl.txt"));
        // Exactly one line is removed.
        Assert.Equal(lines.Count - 1, File.ReadAllLines(console.Project + "tagl.txt").Length);
    }

    [Fact]
    public void SearchNamesTasksPagesAndLogicThatUseTheTag()
    {
        File.WriteAllText(console.Project + "tasks/alarm1.xml", "<alarm><name>alarm1</name><data><tag>Level</tag></data></alarm>");
        File.WriteAllText(console.Project + "tasks/script1.js", "x = $level + 1;");
        File.WriteAllText(console.Project + "www/main.html", "<p>$level</p>");
        // The project files are written directly. The tasks.xml edit needs an empty port element
        // in the template; without one the file stays as it was.
        File.WriteAllText(console.Project + "tasks.xml", console.Read("tasks.xml").Replace("<port></port>", "<port>$Level</port>"));
        // The search for level also finds Level in the alarm and in tasks.xml, so it ignores case.
        string found = console.Get(session + "tagsearch.html?search=1&tag=level");
        Assert.Contains("Задача alarm1.xml<br>", found);
        Assert.Contains("Задача script1.js<br>", found);
        Assert.Contains("Страница main.html<br>", found);
        Assert.Contains("Логика задач и(или) фоновые задачи", found);
        Assert.Contains("Ничего Не Найдено", console.Get(session + "tagsearch.html?search=1&tag=nowhere"));
    }
}
