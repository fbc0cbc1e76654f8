/*
 * Reads command-line switches into the static settings on WebEditor, then starts a TCP server
 * bound to the loopback address that hands each accepted connection to a Client on its own
 * background thread. Each switch applies to the argument after it, so order matters: -f must come
 * before -n, because a new project copies its templates from the forms path. The Server
 * constructor loops forever, so Main stays blocked in the accept loop.
 */
using System;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using System.Net;

class Program
{
    private static  void  Main(string[] args)
	{
		Console.WriteLine("SCAWARADA v.1.0.2");
		Console.WriteLine("Среда разработки Web Concole    Copyright (C) 2025 Ivan Sidorov");
		Console.WriteLine("This program comes with ABSOLUTELY NO WARRANTY;");
		Console.WriteLine("This is free software, and you are welcome to redistribute it under certain conditions GPL 3.");
        Console.WriteLine("Эта программа предоставляется БЕЗ КАКИХ-ЛИБО ГАРАНТИЙ;");
        Console.WriteLine("Это свободное программное обеспечение, и вы можете распространять его при соблюдении условий GPL 3.");

        String[] CMD = Environment.GetCommandLineArgs();
        String ComandType = "";
        foreach (String s in CMD)
        {
            // ComandType holds the previous argument, so each check acts on the value that follows
            // a switch; the first entry from GetCommandLineArgs is the program itself.
            if (ComandType == "-p")
            {
                // A trailing slash is ensured so that file names can be appended directly, e.g.
                // "proj" becomes "proj/".
                WebEditor.ProjectPath = s.EndsWith("/") ? s : s + "/";
                Console.WriteLine("Проект " + s);
            }
            if (ComandType == "-f")
            {
                WebEditor.wwwpath = s.EndsWith("/") ? s : s + "/";
                Console.WriteLine("Путь к формам " + s);
            }
            if (ComandType == "-n")
            {
                WebEditor.ProjectPath = s.EndsWith("/") ? s : s + "/";
                Console.WriteLine("Новый Проект " + s);
                Directory.CreateDirectory(s);
                Directory.CreateDirectory(s+"/tasks");
                Directory.CreateDirectory(s + "/www");
                Directory.CreateDirectory(s + "/hst");
                // Template files are copied into the new folder (the project path with its trailing
                // slash); existing copies are overwritten.
                File.Copy(WebEditor.wwwpath + "template/tasks.xml", WebEditor.ProjectPath + "tasks.xml", true);
                File.Copy(WebEditor.wwwpath + "template/tagl.txt", WebEditor.ProjectPath + "tagl.txt", true);
                File.Copy(WebEditor.wwwpath + "template/project.xml", WebEditor.ProjectPath + "project.xml", true);
            }
            if (ComandType == "-t")
            {
                WebEditor.port = Convert.ToInt32(s);
            }
            ComandType = s;
        }
        Console.WriteLine("Веб итерфейс http://localhost:" + WebEditor.port + "/");

        new Server(WebEditor.port);

    }
}

public class WebEditor
{
   

    public static int port = 8081;
    public static string wwwpath = "wwwforms/";
    public static string ProjectPath = "C:/prog/scawarada22/PROJECT/";


}

class Server
{
    TcpListener Listener;
    int clientscount = 0;

    public Server(int Port)
    {
        // Loopback binding accepts connections from this machine only.
        Listener = new TcpListener(IPAddress.Loopback, Port);
        Listener.Start();
        while (true)
        {
            System.Threading.Thread.Sleep(100);
            TcpClient Client = Listener.AcceptTcpClient();
            // Background threads do not keep the process alive on their own.
            Thread Thread = new Thread(new ParameterizedThreadStart(ClientThread));
            Thread.IsBackground = true;
            Thread.Start(Client);
            clientscount++;
        }
    }
    static void ClientThread(Object StateInfo)
    {
        new Client((TcpClient)StateInfo);
    }
    ~Server()
    {
        if (Listener != null)
        {
            Listener.Stop();
        }
    }
}
