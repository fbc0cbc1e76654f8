/*
 * Checks the task pages: saving the logic graph drawn in the browser into tasks.xml and drawing it
 * again, and creating, deleting and copying task files. It also checks saving and checking
 * scripts, and the settings pages of timer, alarm and driver tasks. Graph models are built as
 * mxGraph XML with Cell and Edge and posted as graphxml. Results are checked in files under the
 * shared project through Root or Read.
 */
using System.Xml;
using Xunit;

public class TaskTests : IClassFixture<ConsoleProcess>
{
    readonly ConsoleProcess console;
    readonly string session;
    public TaskTests(ConsoleProcess console) { this.console = console; session = console.Logon(); }

    /// <summary>
    /// A vertex whose style carries the task type after type=; the drawn page repeats the width 80
    /// and height 30.
    /// </summary>
    static string Cell(int id, string name, string type, int x, int y) =>
        "<mxCell id=\"" + id + "\" value=\"" + name + "\" style=\"shape=ellipse;type=" + type + "\" vertex=\"1\" parent=\"1\"><mxGeometry x=\"" + x + "\" y=\"" + y + "\" width=\"80\" height=\"30\" as=\"geometry\"/></mxCell>";

    static string Edge(int id, string label, int source, int target) =>
        "<mxCell id=\"" + id + "\" value=\"" + label + "\" edge=\"1\" parent=\"1\" source=\"" + source + "\" target=\"" + target + "\"><mxGeometry relative=\"1\" as=\"geometry\"/></mxCell>";

    string NewTask(string name, string type, string dll = "") => console.Post(session + "newtask.htm", "name", name, "tasktype", type, "dll", dll);

    [Fact]
    public void GraphIsSavedIntoTasksXmlAndDrawnAgain()
    {
        // Cells 0 and 1 are the root and the default parent. The chain runs start, t1, a
        // condition, then Yes to t2 and No back to t1, and t2 back to t1. The condition text is
        // written &gt; because it sits in an XML attribute.
        string model = "<mxGraphModel><root><mxCell id=\"0\"/><mxCell id=\"1\" parent=\"0\"/>" +
            Cell(2, "СТАРТ", "startup", 10, 10) + Cell(3, "t1", "timer", 200, 60) + Cell(4, "t2", "script", 200, 140) + Cell(5, "x &gt; 1", "condition", 200, 100) +
            Edge(6, "", 2, 3) + Edge(7, "", 3, 5) + Edge(8, "Yes", 5, 4) + Edge(9, "No", 5, 3) + Edge(10, "", 4, 3) + "</root></mxGraphModel>";
        // The answer body is OK alone, right after the blank line.
        Assert.EndsWith("\n\nOK", console.Http("POST", session + "tasklogic.html", "graphxml=" + Uri.EscapeDataString(model)));

        var tasks = new XmlDocument();
        tasks.LoadXml(console.Read("tasks.xml"));
        // Links are stored as System_<task>_Exec, so startup points at t1.
        Assert.Equal("System_t1_Exec", tasks.SelectSingleNode("/tasks/startup").InnerText);
        Assert.Equal("200,60", tasks.SelectSingleNode("/tasks/task[name='t1']/position").InnerText);
        Assert.Equal("timer", tasks.SelectSingleNode("/tasks/task[name='t1']/type").InnerText);
        // The condition is stored on t1, the task whose edge leads into it, as the text, the No
        // target and the Yes target, separated by tabs.
        Assert.Equal("x > 1\tSystem_t1_Exec\tSystem_t2_Exec", tasks.SelectSingleNode("/tasks/task[name='t1']/nextcondition").InnerText);
        // A plain edge is saved as the target task's bare name.
        Assert.Equal("t1", tasks.SelectSingleNode("/tasks/task[name='t2']/next").InnerText);
        // Saving the graph keeps the five background task entries.
        Assert.Equal(5, tasks.SelectNodes("/tasks/bgtask").Count);

        string page = console.Get(session + "tasklogic.html");
        // Each type has its own shape and colour, and the condition vertex is named after its task
        // plus _condition. These strings are matched literally, spacing included.
        Assert.Contains("var t1 = graph.insertVertex(parent, null, 't1', 200,60, 80, 30, 'shape=ellipse;fillColor=SpringGreen;type=timer');", page);
        Assert.Contains("var t2= graph.insertVertex(parent, null, 't2', 200,140, 80, 30, 'shape=triangle;fillColor=yellow;type=script');", page);
        Assert.Contains("var t1_condition = graph.insertVertex(parent, null, 'x > 1', 200,100, 80, 30, 'shape=rhombus;fillColor=white;type=condition');", page);
        Assert.Contains("graph.insertEdge(parent, null, '',System_startup,t1);", page);
        Assert.Contains("graph.insertEdge(parent, null, '',t1,t1_condition);", page);
        Assert.Contains("graph.insertEdge(parent, null, 'No',t1_condition,t1);", page);
        Assert.Contains("graph.insertEdge(parent, null, 'Yes',t1_condition,t2);", page);
        Assert.Contains("graph.insertEdge(parent, null, '',t2,t1);", page);

        // Replaces tasks.xml with a task that has no position, so the condition is drawn at 10,50
        // and its quotes are escaped with backslashes for the script string.
        File.WriteAllText(console.Project + "tasks.xml", "<tasks><task><name>q</name><type>timer</type><nextcondition>$mode == 'auto'</nextcondition></task></tasks>");
        Assert.Contains("graph.insertVertex(parent, null, '$mode == \\'auto\\'', 10,50,", console.Get(session + "tasklogic.html"));
    }

    [Fact]
    public void NewTaskWritesItsFile()
    {
        // Element 1 is the text after the first blank line, so the body must be exactly OK.
        Assert.Equal("OK", NewTask("timer1", "timer").Split("\n\n")[1]);
        Assert.Equal("timer", Root("tasks/timer1.xml").Name);
        NewTask("script1", "script");
        // A script task gets a .js file holding only a comment with its name.
        Assert.Equal("//script1\r\n", console.Read("tasks/script1.js"));
        NewTask("io1", "io", "driver");
        Assert.Equal("driver", Root("tasks/io1.xml").SelectSingleNode("dll").InnerText);
        NewTask("cond1", "condition");
        Assert.False(File.Exists(console.Project + "tasks/cond1.xml"));
        Assert.Contains("Задача уже существует", NewTask("timer1", "timer"));
        Assert.Contains("Задайте имя и тип задачи", NewTask("", "timer"));
        // A name containing a path is refused like an empty one, and nothing is written outside
        // the tasks folder.
        Assert.Contains("Задайте имя и тип задачи", NewTask("../outside", "timer"));
        Assert.False(File.Exists(console.Project + "outside.xml"));
    }

    [Fact]
    public void TaskIsDeleted()
    {
        NewTask("gone", "alarm");
        NewTask("gonejs", "script");
        // The name is given without an extension and works for both .xml and .js tasks.
        Assert.EndsWith("OK", console.Post(session + "deletetask.htm", "name", "gone"));
        Assert.EndsWith("OK", console.Post(session + "deletetask.htm", "name", "gonejs"));
        Assert.False(File.Exists(console.Project + "tasks/gone.xml") || File.Exists(console.Project + "tasks/gonejs.js"));
        Assert.EndsWith("Не найден файл", console.Post(session + "deletetask.htm", "name", "gone"));
        File.WriteAllText(console.Project + "kept.xml", "<kept/>");
        Assert.EndsWith("Не найден файл", console.Post(session + "deletetask.htm", "name", "../kept"));
        Assert.True(File.Exists(console.Project + "kept.xml"));
    }

    [Fact]
    public void TaskIsCopiedUnderNewName()
    {
        NewTask("before", "clock");
        NewTask("beforejs", "script");
        // The answer ends with the copied task's type, and the XML copy carries the new name
        // inside.
        Assert.EndsWith("OK clock", console.Post(session + "newtaskname.htm", "name", "after", "oldname", "before"));
        Assert.Equal("after", Root("tasks/after.xml").SelectSingleNode("name").InnerText);
        Assert.EndsWith("OK script", console.Post(session + "newtaskname.htm", "name", "afterjs", "oldname", "beforejs"));
        // The script copy keeps the old text, including the comment with the old name.
        Assert.Equal("//beforejs\r\n", console.Read("tasks/afterjs.js"));
        Assert.Contains("Такая задача уже существует!", console.Post(session + "newtaskname.htm", "name", "after", "oldname", "before"));
        Assert.Contains("Исходный файл не найден", console.Post(session + "newtaskname.htm", "name", "other", "oldname", "none"));
        Assert.Contains("Ошибка запроса", console.Post(session + "newtaskname.htm", "name", "../moved", "oldname", "before"));
        Assert.False(File.Exists(console.Project + "moved.xml"));
    }

    [Fact]
    public void ScriptIsSavedAndChecked()
    {
        // level is a single int, levels an int of size 3 that the script indexes as an array, and
        // name a string.
        File.WriteAllText(console.Project + "tagl.txt", "level\tint\t1\t0\t5\t\nlevels\tint\t3\t0\t2\t\nname\tstring\t1\t0\tpump\t\n");
        NewTask("calc", "script");
        string script = "//calc\r\nvar x = $level + $levels[2] + $name.length;";
        // With checkmyscript 0 the script is saved, and the file gets the platform's line endings.
        string page = console.Http("POST", session + "calc.taskjs", ConsoleProcess.Form("script", script, "checkmyscript", "0"));
        Assert.Equal(script.Replace("\r\n", Environment.NewLine), console.Read("tasks/calc.js"));
        Assert.Contains("Скрипт calc</h1>", page);
        Assert.Contains(script + "\r\n</textarea>", console.Get(session + "calc.taskjs"));

        // With checkmyscript 1 the text is checked against the tags; the last assertion shows that
        // checking, whether it passes or not, leaves the saved file unchanged.
        string Check(string text) => console.Http("POST", session + "calc.taskjs", ConsoleProcess.Form("script", text, "checkmyscript", "1"));
        // An assigned tag named with System_ is accepted even though it is not in tagl.txt.
        Assert.Contains("<p>OK</p>", Check(script + " $System_x = 1;"));
        Assert.Contains("Тег nosuch не существует", Check("var y = 1; $nosuch = 2;"));
        Assert.Contains("<p>OK</p>", Check("$level += 1;"));
        Assert.Contains("Тег nope не существует", Check("$nope = 1;"));
        // A syntax error reports the Jint message and returns the text in the editor.
        string error = Check("var z = ;");
        Assert.Contains("Jint", error);
        Assert.Contains(">var z = ;</textarea>", error);
        Assert.Equal(script.Replace("\r\n", Environment.NewLine), console.Read("tasks/calc.js"));
    }

    [Fact]
    public void TaskSettingsAndRowsAreSavedAndShown()
    {
        NewTask("tick", "timer");
        Assert.Contains("Таймер \"tick\"", console.Get(session + "tick.task"));
        Assert.Contains("value=\"1000\"", console.Post(session + "tick.task", "interval", "1000"));
        Assert.Equal("1000", Root("tasks/tick.xml").SelectSingleNode("interval").InnerText);

        NewTask("high", "alarm");
        string page = console.Post(session + "high.task", "data", "1", "tag", "level", "condition", ">=", "value", "5", "text", "Высокий",
            "tag", "pump", "condition", "!=", "value", "1", "text", "x", "tag", "", "condition", "<", "value", "", "text", "");
        var rows = Root("tasks/high.xml").SelectNodes("data");
        Assert.Equal(2, rows.Count);
        // Conditions are stored as numbers, >= as 3 and != as 6, and the page shows the operator
        // again.
        Assert.Equal("3", rows[0].SelectSingleNode("condition").InnerText);
        Assert.Equal("6", rows[1].SelectSingleNode("condition").InnerText);
        Assert.Contains("<td><input type=\"text\" name=\"tag\" value=\"level\"></td><td><input type=\"text\" name=\"condition\" value=\">=\"></td>", page);
        Assert.Contains("value=\"Высокий\"", console.Get(session + "high.task"));
        console.Post(session + "high.task", "data", "1", "tag", "level", "condition", "=>", "value", "5", "text", "");
        // An unknown operator such as => is stored as 0 and shown empty.
        Assert.Equal("0", Root("tasks/high.xml").SelectSingleNode("data/condition").InnerText);
        Assert.Contains("name=\"condition\" value=\"\"", console.Get(session + "high.task"));
        Assert.StartsWith("HTTP/1.1 500", console.Get(session + "none.task"));

        NewTask("plc", "io", "driver");
        Assert.Contains("value=\"10.0.0.1\"", console.Post(session + "plc.task", "address", "10.0.0.1"));
        Assert.Contains("Драйвер \"plc\"", console.Get(session + "plc.task"));
    }

    XmlElement Root(string file)
    {
        var document = new XmlDocument();
        document.LoadXml(console.Read(file));
        return document.DocumentElement;
    }
}
