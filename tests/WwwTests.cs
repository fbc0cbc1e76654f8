/*
 * Checks the project's pages in the www folder and the Telegram script: listing, creating,
 * deleting and editing pages through the session's forms, with the saved files read back from
 * disk. Text mixes Cyrillic with &, quotes, < and >, so the tests show that content is saved and
 * echoed exactly as written, without escaping.
 */
using Xunit;

public class WwwTests : IClassFixture<ConsoleProcess>
{
    const string Text = "<p>Привет, Мир & \"всё\" = 1 < 2 > 0</p>";
    readonly ConsoleProcess console;
    readonly string session;
    public WwwTests(ConsoleProcess console) { this.console = console; session = console.Logon(); }

    [Fact]
    public void PagesAreListedWithRowsThatSelect()
    {
        File.WriteAllText(console.Project + "www/listed.html", "");
        File.WriteAllText(console.Project + "www/short.htm", "");
        string list = console.Get(session + "www.html");
        // Both .html and .htm files are listed.
        Assert.Matches(@"<tr onclick =""selectline\(this,\d+\)""><td>listed.html</td></tr>", list);
        Assert.Matches(@"<tr onclick =""selectline\(this,\d+\)""><td>short.htm</td></tr>", list);
    }

    [Fact]
    public void NewPageIsWrittenBlank()
    {
        string list = console.Post(session + "www.html", "new", "new.html");
        Assert.Contains("<td>new.html</td>", list);
        // A new page starts as a blank document with a UTF-8 meta tag.
        Assert.Contains("<meta charset = \"utf-8\">", console.Read("www/new.html"));
        console.Post(session + "www.html", "new", "../outside.html");
        Assert.False(File.Exists(console.Project + "outside.html"));
    }

    [Fact]
    public void PageIsDeleted()
    {
        File.WriteAllText(console.Project + "www/old.html", "");
        Assert.DoesNotContain("<td>old.html</td>", console.Post(session + "www.html", "del", "old.html"));
        Assert.False(File.Exists(console.Project + "www/old.html"));
        File.WriteAllText(console.Project + "kept.html", "");
        console.Post(session + "www.html", "del", "../kept.html");
        Assert.True(File.Exists(console.Project + "kept.html"));
    }

    [Fact]
    public void PageIsEditedAndSavedAsWritten()
    {
        console.Post(session + "www.html", "new", "edited.html");
        // Appending sr to a page name opens that page in the editor.
        Assert.Contains("<meta charset = \"utf-8\">", console.Get(session + "edited.htmlsr"));
        string editor = console.Post(session + "edited.htmlsr", "text", Text);
        Assert.Equal(Text, console.Read("www/edited.html"));
        Assert.Contains("Страница edited</h1>", editor);
        // The editor echoes the text raw, followed by \r\n before the closing tag.
        Assert.Contains(">" + Text + "\r\n</textarea>", editor);
        console.Post(session + "short.htmsr", "text", Text);
        Assert.Equal(Text, console.Read("www/short.htm"));
        // Editing a page that has no file answers 500.
        Assert.StartsWith("HTTP/1.1 500", console.Get(session + "missing.htmlsr"));
    }

    [Fact]
    public void TelegramScriptIsShownAndSaved()
    {
        Assert.Contains("></textarea>", console.Get(session + "telegramscript.htm"));
        Assert.Contains(">" + Text + "\r\n</textarea>", console.Post(session + "telegramscript.htm", "script", Text));
        Assert.Equal(Text, console.Read("telegramscript.js"));
    }
}
