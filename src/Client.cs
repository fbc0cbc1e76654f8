/*
 * Serves the pages of a browser-based project editor over a raw TcpClient: the constructor reads
 * one HTTP request, routes it by path and extension, reads and rewrites project files
 * (project.xml, tasks.xml, tagl.txt, task files under tasks/ and pages under www/), fills
 * placeholders such as <INCCONTENT> and <INCRESULT> in HTML templates, writes one response and
 * closes the connection. A successful login appends to the static sessions list, and a path
 * segment of the form systemcid<id> is checked against that list before a session-only page (.htm,
 * .html, .task, .taskjs, .htmlsr, .htmsr) is served. url2string decodes form bodies,
 * FindNodeByName finds user and group entries in project.xml, and HashPassword and
 * VerifyHashedPassword store and check passwords as salted PBKDF2 hashes.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;
using Jint;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;

/// <summary>
/// One instance handles one connection: all the work happens in the constructor, which returns
/// after a response or an error page has been written. Every branch that builds a page ends by
/// writing its own header and body and closing the client, so the branches below are mutually
/// exclusive once one of them matches.
/// </summary>
internal class Client
{
    /// <summary>
    /// Logged-in sessions, static so every Client instance sees the same list. A successful POST to
    /// /logon.html appends an entry, the systemcid check scans the list by CLIENTID, and
    /// /logout.html removes the entry matched from its URL; no other code in this class removes
    /// entries.
    /// </summary>
    private static List<ClientSession> sessions = new List<ClientSession>();
    /// <summary>
    /// One diagram node while a POST to /tasklogic.html is converted into tasks.xml: ID is the
    /// diagram cell id, CONDID the cell id of an attached condition (-1 when none), NEXT a
    /// '+'-joined list of plain successor names, NEXTCONDITION the condition text, and NEXT0 and
    /// NEXT1 the '+'-joined targets of the condition's two branches.
    /// </summary>
    private struct NewTask
    {
        private NewTask(
            string type,
            string name,
            string position,
            string next,
            string nextcondition,
            string next0,
            string next1,
            int id,
            int condid
            )
        {
            NAME = name;
            TYPE = type;
            POSITION = position;
            NEXT = next;
            NEXTCONDITION = nextcondition;
            ID = id;
            CONDID = condid;
            NEXT0 = next0;
            NEXT1 = next1;
        }
        public string NAME { get; set; }
        public string TYPE { get; set; }
        public string POSITION { get; set; }
        public string NEXT { get; set; }
        public string NEXTCONDITION { get; set; }
        public string NEXT0 { get; set; }
        public string NEXT1 { get; set; }
        public int ID { get; set; }
        public int CONDID { get; set; }

    }

    /// <summary>
    /// A logged-in browser: CLIENTID is the numeric id that later URLs carry as the segment
    /// systemcid&lt;id&gt;, and LASTACTIONTIME is set to the login time.
    /// </summary>
    private struct ClientSession
    {
        private ClientSession(
            string ClientID,
            DateTime LastActionTime
            )
        {
            CLIENTID = ClientID;
            LASTACTIONTIME = LastActionTime;
        }
        public string CLIENTID { get; set; }
        public DateTime LASTACTIONTIME { get; set; }
    }

    /// <summary>
    /// A tag read from tagl.txt for the script check in the .taskjs branch: NAME is the first tab
    /// field, TAGTYPE the second, SIZE the third (element count, above 1 meaning an array) and
    /// VALUE the fifth, used as the initial value of the JavaScript variable declared for the tag.
    /// </summary>
    private struct myTags
    {
        private myTags(
            string Name,
            object Value,
            int Size,
            string TagType
            )
        {
            NAME = Name;
            VALUE = Value;
            SIZE = Size;
            TAGTYPE = TagType;
        }
        public string NAME { get; set; }
        public object VALUE { get; set; }
        public int SIZE { get; set; }
        public string TAGTYPE { get; set; }
    }

    // Обработчик запросов
    public Client(TcpClient Client) {
        
        // Буфер для хранения принятых от клиента данных
        string dbglevel ="";
        // Raw request text collected across reads. It is decoded as ASCII, which turns every byte
        // above 127 into '?', so non-ASCII form text has to arrive percent-encoded for url2string
        // to restore it.
        string CurrentRequest = "";
        // One buffer of 1048575 bytes is used both for reading the request and, at the end, for
        // streaming a static file back in chunks of up to that size.
        byte[] Buffer = new byte[1048575];
        try
        {
            /* Прочитать первую строку запроса. 
                * Первым словом в строке запроса является тип запроса (GET/POST и т.п.),
                * после которого через пробел следует адрес ресурса. */
            int Count;
            // Reads until the request looks complete; a read returning 0 means the peer has closed
            // its side, which also ends the loop with whatever arrived so far.
            while ((Count = Client.GetStream().Read(Buffer, 0, Buffer.Length)) > 0)
            {
                CurrentRequest += Encoding.ASCII.GetString(Buffer, 0, Count);
                int HeadEnd = CurrentRequest.IndexOf("\r\n\r\n");
                // Content-Length is searched only inside the header block, up to the blank line;
                // until that line has arrived the search runs on an empty string and fails. The
                // header name is matched case-insensitively and must start a line.
                Match LengthMatch = Regex.Match(CurrentRequest.Substring(0, Math.Max(HeadEnd, 0)), @"\nContent-Length:\s*(\d+)", RegexOptions.IgnoreCase);
                // Stops when the header block is complete and either no Content-Length was sent or
                // the body after "\r\n\r\n" has reached that length, or when 131071 characters (an
                // eighth of the buffer) have piled up. Example: blank line at index 300 with
                // Content-Length 20 needs at least 324 characters in total.
                if ((HeadEnd >= 0 && (!LengthMatch.Success || CurrentRequest.Length - HeadEnd - 4 >= Convert.ToInt32(LengthMatch.Groups[1].Value))) || CurrentRequest.Length >= (Buffer.Length / 8))
                {
                    break;
                }
            }
            //Пример заголовка запроса: GET /Privet/test.htm HTTP/1.1
            //Так что нам нужно извлечь из него "/Privet/test.htm"
            // В первой строке после GET/POST и до HTTP/ будет содержаться запрашиваемый ресурс;
          
            Match ReqMatch = Regex.Match(CurrentRequest, @"^\w+\s+([^\s\?]+)[^\s]*\s+HTTP/.*|");
          
            // Если запрос не удался, послать ответ "Bad request" и закрыть соединение
            if (ReqMatch == Match.Empty)
            {
                // Answers 400 and returns when the request-line match equals Match.Empty;
                // SendError also closes the connection.
                SendError(Client, 400);
                return;
            }
            // Получить корректный запрашиваемый файл
            string RequestedUri = ReqMatch.Groups[1].Value;

            // Query text used only by /tagsearch.html; it is filled only when the matched request
            // line holds both '?' and '&'.
            string parameters = "";
            // Takes everything after the first '&' up to and including the last space of the
            // matched line. Example: "GET /tagsearch.html?x&tag=Pump1 HTTP/1.1" yields "tag=Pump1
            // " with a trailing space, which the search branch trims away.
            if(ReqMatch.Value.Contains('?') && ReqMatch.Value.Contains('&'))
                parameters = ReqMatch.Value.Substring(ReqMatch.Value.IndexOf('&')+1,ReqMatch.Value.LastIndexOf(' ')-ReqMatch.Value.IndexOf('&'));
            
            // Splitting the whole request on "/" leaves the method and its trailing space in the
            // first piece.
            String[] requestparts = CurrentRequest.Split("/", StringSplitOptions.None);
            // The method is whatever precedes the first '/', such as "GET " or "POST ", which is
            // why every method test below calls Trim() before comparing.
            String type = requestparts[0];
            // Percent-decodes the path, e.g. "%20" to a space, before the ".." test and the file
            // lookup, so those checks see the decoded form.
            RequestedUri = Uri.UnescapeDataString(RequestedUri); //Декодировать из URL в нормальную строку
            
            // Если в строке содержится "..", передать ответ об ошибке.
            // Это нужно для того, чтобы нельзя было выйти за пределы каталога.
            if (RequestedUri.IndexOf("..") >= 0 || RequestedUri == "")
            {
                SendError(Client, 400);
                return;
            }
                        
            // Если конец строки содержит символ /, к строке
            // добавится index.htm.
            if (RequestedUri.EndsWith("/"))
                RequestedUri += "index.htm";

            // Тип контента теперь равен расширению файла
            string Ext = RequestedUri.LastIndexOf('.') >= 0 ? RequestedUri.Substring(RequestedUri.LastIndexOf('.')) : null; //Сюда мы запишем расширение - отделим его для начала
                        
            // Ext runs from the last '.' of the path to the end, dot included, e.g. ".task"; a
            // path with no '.' at all is answered with 404 before any routing.
            if (Ext == null) { SendError(Client, 404); return; }

            // Index into sessions of the session named in the URL, or -1; only /logout.html uses
            // it, to drop that entry.
            int removeSession = -1;
           
            // Условие активации сессии: страницы и задачи — только в сессии
            bool sessionOnly = Ext == ".htm" || Ext == ".html" || Ext == ".task" || Ext == ".taskjs" || Ext == ".htmlsr" || Ext == ".htmsr";
            // Path segments: "/systemcid123/tags.html" splits into "", "systemcid123" and
            // "tags.html".
            String[] file = RequestedUri.Split("/", StringSplitOptions.None);
            // Only a URL with at least two segments and containing "systemcid" is treated as
            // carrying a session id, and the id is expected in the first segment.
            if (file.Length > 2 && RequestedUri.Contains("systemcid"))
            {
                if (sessionOnly)
                { 
                    int i=0;
                    foreach (ClientSession session in sessions)
                    {
                        // The whole first segment must equal "systemcid" followed by a stored id;
                        // a partial match does not count.
                        if ("systemcid" + session.CLIENTID == file[1])
                        {
                            removeSession = i;
                            break;
                        }
                        i++;
                    }
                    // Rebuilds the path without the session segment: the empty segment 0 starts
                    // the string and segments 2 onward are appended with '/', so
                    // "/systemcid123/tags.html" becomes "/tags.html". An id not in the list sends
                    // the browser to the logout page instead.
                    if (removeSession >= 0 )
                    {
                        i = 0;
                        foreach (String s in file)
                        {
                            if(i==0)RequestedUri = s;
                            if(i>0 && i!=1)RequestedUri = RequestedUri + "/" + s;
                            i++;
                        }
                    }
                    else { RequestedUri = "/logout.html"; Ext = ".html"; }
                }
                else
                {
                    // Resources that are not session-only get the same segment stripped, without a
                    // lookup in the session list, so pages can refer to scripts and styles under
                    // their session path.
                    int i = 0;
                    foreach (String s in file)
                    {
                        if (i == 0) RequestedUri = s;
                        if (i > 0 && i != 1) RequestedUri = RequestedUri + "/" + s;
                        i++;
                    }
                }
                   
            }
            else if (sessionOnly && RequestedUri != "/index.htm" && RequestedUri != "/logon.html" && RequestedUri != "/logout.html")
            {
                // A session-only page requested without a systemcid segment is replaced by the
                // logout page; only /index.htm, /logon.html and /logout.html can be fetched that
                // way.
                RequestedUri = "/logout.html";
                Ext = ".html";
            }

            // Physical file path: wwwpath followed by the URI minus its leading '/', so
            // "/tags.html" becomes wwwpath + "tags.html".
            String FilePath = WebEditor.wwwpath + RequestedUri.Substring(1, RequestedUri.Length-1);

            // Проверка на наличие файла. Если файл отсутствует, то отправляется ответ с кодом
            // 404 - файл не найден
            if (!File.Exists(FilePath) && Ext!=".task" && Ext!=".taskjs" && Ext!=".htmlsr" && Ext !=".htmsr")
            {
                // The four editor extensions skip this test because their content comes from files
                // under the project's tasks/ or www/ folders and from shared templates, looked up
                // further down.
                SendError(Client, 404);
                return;
            }

            // MIME type for the Content-Type header; every generated editor page is sent as HTML.
            String ContextT = "";
            // Найдём в списке подходящий MIME-тип
            switch (Ext)
            {
                case ".htm":
                case ".html":
                case ".task":
                case ".taskjs":
                case ".htmlsr":
                case ".htmsr":
                    ContextT = "text/html";
                    break;
                case ".css":
                    ContextT = "text/css";
                    break;
                case ".js":
                    ContextT = "text/javascript";
                    break;
                case ".jpg":
                    ContextT = "image/jpeg";
                    break;
                case ".png":
                case ".gif":
                case ".jpeg":
                    // ".png", ".gif" and ".jpeg" map to "image/" plus the extension without its
                    // dot, e.g. "image/png".
                    ContextT = "image/" + Ext.Substring(1);
                    break;
                default:
                    // Any other extension becomes "application/" plus the extension without its
                    // dot, so ".pdf" gives "application/pdf"; a bare "." gives
                    // "application/unknown".
                    if (Ext.Length > 1)ContextT = "application/" + Ext.Substring(1);else ContextT = "application/unknown";break;
            }

            // Text body of a generated page; each handler fills it from a template and then
            // replaces the template's placeholders.
            String Response = "";
            
            // Every .html request is finished inside this block: each named page below builds
            // Response, and an .html path matching none of them is answered with an empty body and
            // status 200.
            if (Ext == ".html")
                {
                if (RequestedUri == "/logon.html")
                {
                    // A GET returns the template as it is; only a POST fills its <INCRESULT> and
                    // <SID> placeholders.
                    Response = File.ReadAllText(FilePath);
                    if (type.Trim() == "POST")
                    {
                        // The form body is taken as everything after the last '\n' of the request,
                        // so it has to arrive on a single line after the blank line ending the
                        // headers. The same rule holds for every POST handler below.
                        String pars = CurrentRequest.Substring(CurrentRequest.LastIndexOf('\n') + 1);
                        // url2string turns '+' into spaces and known percent-escapes into
                        // characters before the body is split.
                        pars = url2string(pars);
                        Response = File.ReadAllText(FilePath);
                        // Bodies of two characters or fewer are ignored and the template goes back
                        // unchanged.
                        if (pars.Length > 2)
                        {
                            // Expects "pass=<password>"; only the text between the first and
                            // second '=' is compared.
                            String[] results = pars.Split('=', StringSplitOptions.None);
                            if (results.Length > 1)
                            {
                                XmlDocument indexFile = new XmlDocument();
                                // project.xml holds development/password, the stored hash checked
                                // for the editor login.
                                indexFile.Load(WebEditor.ProjectPath + "project.xml");
                                XmlElement xRoot = indexFile.DocumentElement;
                                if (xRoot != null)
                                {
                                    XmlNode securityNode = xRoot.SelectSingleNode("development");
                                    XmlNode passNode = securityNode.SelectSingleNode("password");
                                    // Accepts when the submitted field is named "pass" and the
                                    // stored text either verifies against it as a hash or is
                                    // empty.
                                    if (passNode != null && results[0] == "pass" && (VerifyHashedPassword(passNode.InnerText, results[1]) || passNode.InnerText == ""))
                                    {
                                        string SID = "";
                                        // Builds a 16-character decimal id, one
                                        // RandomNumberGenerator digit at a time.
                                        for (int i = 0; i < 16; i++)
                                        {
                                            SID = SID + RandomNumberGenerator.GetInt32(0, 9).ToString();
                                        }
                                        ClientSession session = new ClientSession();
                                        session.CLIENTID = SID;
                                        session.LASTACTIONTIME = DateTime.Now;
                                        // The new entry is what the systemcid lookup above finds
                                        // on later requests from this browser.
                                        sessions.Add(session);
                                        Response = Response.Replace("<INCRESULT>", "OK");
                                        // The page receives the new id through its <SID>
                                        // placeholder and the text OK through <INCRESULT>.
                                        Response = Response.Replace("<SID>", SID);
                                    }
                                    else
                                    {
                                        // On a failed check only <INCRESULT> receives an error
                                        // message; <SID> is left in the page as it is.
                                        Response = Response.Replace("<INCRESULT>", "Неверный пароль");
                                    }
                                }
                            }
                        }
                    }                
                }

                if(RequestedUri == "/logout.html")
                    {
                            Response = File.ReadAllText(FilePath);
                            // Drops the session found from the URL's systemcid segment, if one was
                            // found; the logout page itself is served either way.
                            if (removeSession >= 0 ) sessions.Remove(sessions[removeSession]);
                    }
    
        
                // Task-logic diagram page: GET turns tasks.xml into JavaScript that draws the
                // diagram, POST turns the diagram's XML back into tasks.xml.
                if(RequestedUri == "/tasklogic.html")
                  {
                    // tasks.xml is loaded for both methods; a missing or malformed file throws and
                    // ends in the outer 500 handler.
                    XmlDocument tasksFile = new XmlDocument();
                    // dbglevel names the file operation in progress so the outer catch can log it
                    // with the error.
                    dbglevel = "Попытка загрузки файла " + WebEditor.ProjectPath + "tasks.xml";
                    tasksFile.Load(WebEditor.ProjectPath + "tasks.xml");
                    
                    //UploadLogic
                    if (type.Trim() == "POST")
                    {
                        // Vertices are collected in a first pass and edges resolved in a second,
                        // because edges refer to vertices by cell id.
                        List <NewTask> NewTask = new List<NewTask>();
                        String pars = CurrentRequest.Substring(CurrentRequest.LastIndexOf('\n') + 1);
                        pars = url2string(pars);
                        Response = "OK";
                        XmlDocument tasksFile2 = new XmlDocument();
                        // The body is "graphxml=<diagram XML>"; removing the field name leaves the
                        // XML for LoadXml, which throws on malformed input.
                        tasksFile2.LoadXml(pars.Replace("graphxml=", ""));
                        XmlElement xRoot = tasksFile2.DocumentElement;
                        if (xRoot != null)
                        {
                            // Cells are read from the root child of the model element.
                            XmlNode jnode = xRoot.SelectSingleNode("root");
                            XmlNodeList newtask = jnode?.SelectNodes("mxCell");
                            if (newtask != null)
                            {
                                foreach (XmlNode t in newtask)
                                {
                                    XmlAttributeCollection xac0 = t.Attributes;
                                    // A vertex cell is recognised by having exactly five
                                    // attributes with neither the second nor the third named
                                    // "edge"; attribute order is relied on: id, value (the task
                                    // name), style, then two others.
                                    if (xac0.Count == 5 && xac0[1].Name != "edge" && xac0[2].Name != "edge")
                                    {
                                        // The cell id must be an integer, since Convert.ToInt32
                                        // throws otherwise.
                                        int mId = Convert.ToInt32(xac0[0].Value);
                                        string mName = xac0[1].Value;
                                        string mType = xac0[2].Value;
                                        String mType2 = "";
                                        // The task type is the text after the last '=' of the
                                        // style with quotes removed, e.g.
                                        // "shape=ellipse;fillColor=white;type=startup" gives
                                        // "startup"; a style without "type=" leaves the type
                                        // empty.
                                        if (mType.Contains("type="))
                                        {
                                            mType2 = mType.Substring(mType.LastIndexOf("=") + 1).Replace("'", "");
                                        }
                                        XmlNode geom = t.SelectSingleNode("mxGeometry");
                                        XmlAttributeCollection xac1 = geom.Attributes;
                                        // Position is stored as "x,y" from the first two geometry
                                        // attributes, in the order they appear in the XML.
                                        string mPosition = xac1[0].Value + "," + xac1[1].Value;
                                        NewTask tempInstance = new NewTask();
                                        tempInstance.TYPE = mType2;
                                        tempInstance.NAME = mName;
                                        tempInstance.POSITION = mPosition;
                                        tempInstance.NEXT = "";
                                        tempInstance.NEXTCONDITION = "";
                                        tempInstance.NEXT0 = "";
                                        tempInstance.NEXT1 = "";
                                        tempInstance.ID = mId;
                                        // -1 marks that no condition cell is attached yet.
                                        tempInstance.CONDID = -1;
                                        NewTask.Add(tempInstance);
                                    }
                                }
                                bool fCondition = false;
                                bool fYes = false;
                                int numnext = -1;
                                // Second pass over the same cells picks out the edges, in document
                                // order.
                                foreach (XmlNode t in newtask)
                                {
                                    numnext = -1;
                                    XmlAttributeCollection xac0 = t.Attributes;
                                    if (xac0.Count > 2)
                                    {
                                        // An edge with a label carries value as its second
                                        // attribute, which pushes edge="1" to the third; an
                                        // unlabelled edge has edge as its second attribute.
                                        if (xac0[2].Name == "edge" && xac0[2].Value == "1")
                                        {
                                            numnext = 2;
                                        }
                                        if (xac0[1].Name == "edge" && xac0[1].Value == "1")
                                        {
                                            numnext = 1;
                                        }
                                        if (numnext > 0)
                                        {
                                            // Source and target sit two and three places after the
                                            // edge attribute. Example: attributes id, value, edge,
                                            // parent, source, target give numnext 2, so source is
                                            // index 4 and target 5; without a label (id, edge,
                                            // parent, source, target) they are indices 3 and 4.
                                            int src = Convert.ToInt32(xac0[numnext + 2].Value);
                                            int targ = Convert.ToInt32(xac0[numnext + 3].Value);
                                            // A source matching some task's CONDID is a condition
                                            // cell already attached to that task, so this edge is
                                            // one of the condition's branches and indsrc points at
                                            // the owning task; this works only when the edge into
                                            // the condition came earlier in the XML.
                                            int indsrc = NewTask.FindIndex(delegate (NewTask x) { return x.CONDID == src; });
                                            if (indsrc == -1)
                                            {
                                                // Otherwise the source is looked up as an ordinary
                                                // task; a source found in neither way leaves -1, and
                                                // indexing with it throws into the outer 500
                                                // handler.
                                                indsrc = NewTask.FindIndex(delegate (NewTask x) { return x.ID == src; });
                                                fCondition = false;
                                            }
                                            else
                                            {
                                                // A branch counts as the yes branch only when it has
                                                // a label equal to "1", "yes", "y" or "да", the last
                                                // three compared case-insensitively.
                                                if (numnext == 2 && xac0[1].Name == "value" && (xac0[1].Value == "1" || xac0[1].Value.ToLower() == "yes" || xac0[1].Value.ToLower() == "y" || xac0[1].Value.ToLower() == "да" ))
                                                { fYes = true; }
                                                else { fYes = false; }
                                                fCondition = true;
                                            }

                                            int indtarg = NewTask.FindIndex(delegate (NewTask x) { return x.ID == targ; });
                                            // An edge into a condition: the source task takes the
                                            // condition's id as CONDID and its label as
                                            // NEXTCONDITION, and its NEXT is cleared.
                                            if (NewTask[indtarg].TYPE == "condition") {
                                                // NewTask is a struct stored in a List, so the entry
                                                // is rebuilt and assigned back; setting a property
                                                // on NewTask[i] directly would not compile.
                                                NewTask[indsrc] = new NewTask()
                                                {
                                                    TYPE = NewTask[indsrc].TYPE,
                                                    NAME = NewTask[indsrc].NAME,
                                                    POSITION = NewTask[indsrc].POSITION,
                                                    ID = NewTask[indsrc].ID,
                                                    CONDID = NewTask[indtarg].ID,
                                                    NEXT = "",
                                                    NEXTCONDITION = NewTask[indtarg].NAME,
                                                    NEXT0 = NewTask[indsrc].NEXT0,
                                                    NEXT1 = NewTask[indsrc].NEXT1
                                                };
                                            }
                                            else
                                            {
                                                String tempnext = "";
                                                String yesaddr = "";
                                                String noaddr = "";
                                                String unityname = "";

                                                // Condition branches store their targets in the
                                                // executable form: a name containing '$' is kept as
                                                // written, any other becomes "System_<name>_Exec",
                                                // e.g. "Pump" gives "System_Pump_Exec".
                                                if (fCondition)
                                                {
                                                    if (NewTask[indtarg].NAME.Contains('$'))
                                                    {
                                                        unityname = NewTask[indtarg].NAME;
                                                    }
                                                    else
                                                    {
                                                        unityname = "System_" + NewTask[indtarg].NAME + "_Exec";
                                                    }

                                                    // A yes branch is appended to NEXT1 (through noaddr)
                                                    // and any other branch to NEXT0 (through yesaddr),
                                                    // each list joined with '+'; the GET rendering below
                                                    // draws NEXT1 entries labelled 'Yes' and NEXT0
                                                    // entries labelled 'No', so the two agree.
                                                    if (fYes)
                                                    {
                                                        if (NewTask[indsrc].NEXT1 != "")
                                                        {
                                                        noaddr = NewTask[indsrc].NEXT1 + "+" + unityname;
                                                        }
                                                        else
                                                        {
                                                        noaddr = unityname;
                                                        }
                                                        yesaddr = NewTask[indsrc].NEXT0;
                                                    }
                                                    else
                                                    {
                                                        if (NewTask[indsrc].NEXT0 != "")
                                                        {
                                                            yesaddr = NewTask[indsrc].NEXT0 + "+" + unityname;
                                                        }
                                                        else
                                                        {
                                                            yesaddr = unityname;
                                                        }
                                                        noaddr = NewTask[indsrc].NEXT1;
                                                    }
                                                  }
                                                else
                                                {
                                                    // A plain edge appends the target's raw name to
                                                    // NEXT, so two edges to A and then B give "A+B".
                                                    if (NewTask[indsrc].NEXT != "")
                                                    {
                                                        tempnext = NewTask[indsrc].NEXT + "+" + NewTask[indtarg].NAME;
                                                    }
                                                    else
                                                    {
                                                        tempnext = NewTask[indtarg].NAME;
                                                    }
                                                }
                                                // Every field is copied forward except NEXT, NEXT0
                                                // and NEXT1, which are all written from the three
                                                // local strings; the ones this edge did not set are
                                                // written as empty.
                                                NewTask[indsrc] = new NewTask()
                                                {
                                                    TYPE = NewTask[indsrc].TYPE,
                                                    NAME = NewTask[indsrc].NAME,
                                                    POSITION = NewTask[indsrc].POSITION,                                                    
                                                    ID = NewTask[indsrc].ID,
                                                    CONDID = NewTask[indsrc].CONDID,
                                                    NEXT = tempnext,
                                                    NEXTCONDITION = NewTask[indsrc].NEXTCONDITION,
                                                    NEXT0 = yesaddr,
                                                    NEXT1 = noaddr
                                                };
                                            }
                                        }
                                    }
                                }
                                // Existing task elements and the startup element are removed so
                                // the file mirrors the diagram; other children of the root, such
                                // as the bgtask entries edited elsewhere, are kept.
                                XmlElement xRoot0 = tasksFile.DocumentElement;
                                XmlNodeList nodes = xRoot0.SelectNodes("task");
                                foreach (XmlElement node in nodes)
                                    xRoot0?.RemoveChild(node);

                                XmlNode startnode = xRoot0.SelectSingleNode("startup");
                                xRoot0?.RemoveChild(startnode);

                                foreach (NewTask task in NewTask)
                                {
                                    // The startup vertex becomes a startup element whose text
                                    // lists the tasks to run first.
                                    if (task.TYPE == "startup")
                                    {
                                        XmlElement xEl = tasksFile.CreateElement("startup");
                                        String nextn = "";
                                        if (task.NEXT != "")
                                        {
                                            // A NEXT containing '$' is written unchanged;
                                            // otherwise every '+'-separated name is wrapped, so
                                            // "A+B" becomes "System_A_Exec+System_B_Exec".
                                            if (task.NEXT.Contains('$'))
                                                {
                                                nextn = task.NEXT;
                                            }
                                            else
                                            {
                                                String[] newnext = task.NEXT.Split('+', StringSplitOptions.None);
                                                bool first = false;
                                                foreach (String nn in newnext)
                                                {
                                                    if (first) nextn += "+";
                                                    nextn = nextn + "System_" + nn + "_Exec";
                                                    first = true;
                                                }
                                            }
                                        }
                                        // With a condition attached, the text is replaced by
                                        // condition, NEXT0 and NEXT1 joined with tab characters; a
                                        // NEXTCONDITION consisting of a single tab counts as none.
                                        if (task.NEXTCONDITION != "" && task.NEXTCONDITION != Convert.ToChar(9).ToString())
                                        {
                                            nextn = task.NEXTCONDITION + Convert.ToChar(9).ToString() + task.NEXT0 + Convert.ToChar(9).ToString() + task.NEXT1;
                                        }
                                        XmlText snext = tasksFile.CreateTextNode(nextn);
                                        xEl.AppendChild(snext);
                                        xRoot0?.AppendChild(xEl);
                                    }

                                    // Conditions are stored only inside the task they follow, and
                                    // startup has its own element, so every other vertex type
                                    // becomes a task element.
                                    if (task.TYPE != "condition" && task.TYPE!="startup")
                                    {

                                        XmlElement xEl = tasksFile.CreateElement("task");
                                        XmlElement sname = tasksFile.CreateElement("name");
                                        XmlText snodename = tasksFile.CreateTextNode(task.NAME);
                                        sname.AppendChild(snodename);
                                        xEl.AppendChild(sname);

                                        sname = tasksFile.CreateElement("type");
                                        snodename = tasksFile.CreateTextNode(task.TYPE);
                                        sname.AppendChild(snodename);
                                        xEl.AppendChild(sname);

                                        sname = tasksFile.CreateElement("position");
                                        snodename = tasksFile.CreateTextNode(task.POSITION);
                                        sname.AppendChild(snodename);
                                        xEl.AppendChild(sname);

                                        // Unlike startup, the next list of a task keeps the raw
                                        // names, which is what the GET rendering expects.
                                        if (task.NEXT != "")
                                        {
                                            sname = tasksFile.CreateElement("next");
                                            snodename = tasksFile.CreateTextNode(task.NEXT);
                                            sname.AppendChild(snodename);
                                            xEl.AppendChild(sname);
                                        }

                                        
                                        // Same tab-joined form as for startup: condition text,
                                        // then the NEXT0 list, then the NEXT1 list.
                                        if (task.NEXTCONDITION != "" && task.NEXTCONDITION != Convert.ToChar(9).ToString())
                                        {
                                            sname = tasksFile.CreateElement("nextcondition");
                                            snodename = tasksFile.CreateTextNode(task.NEXTCONDITION + Convert.ToChar(9).ToString() + task.NEXT0 + Convert.ToChar(9).ToString() + task.NEXT1);
                                            sname.AppendChild(snodename);
                                            xEl.AppendChild(sname);
                                        }

                                        xRoot0?.AppendChild(xEl);
                                    }
                                }
                                // Nothing is written until the whole diagram has been converted,
                                // so an exception earlier leaves tasks.xml as it was on disk.
                                tasksFile.Save(WebEditor.ProjectPath + "tasks.xml");
                            }
                        }
                    }
                    // Читаем из файла
                    else
                    {
                        // GET: the template's <INCCONTENT> receives JavaScript that rebuilds the
                        // diagram with graph.insertVertex and graph.insertEdge calls.
                        Response = File.ReadAllText(FilePath);
                        String insTag = "";
                        String insConnect = "";
                        XmlElement xRoot2 = tasksFile.DocumentElement;
                        // The start vertex is always emitted at 10,10, whether or not tasks.xml
                        // has a startup element.
                        insTag += "var System_startup = graph.insertVertex(parent, null, 'СТАРТ', 10, 10, 30, 30, 'shape=ellipse;fillColor=white;type=startup'); ";
                        if (xRoot2 != null)
                        {
                            XmlNode curnode;
                            string curname;
                            string curpos = "10,10";
                            curnode = xRoot2?.SelectSingleNode("startup");
                            if (curnode != null)
                            {
                                // Each '+'-separated entry is unwrapped from "System_<name>_Exec"
                                // by dropping everything up to the first '_' and from the last '_'
                                // on, so "System_Pump_Exec" connects to the variable Pump.
                                String[] snext = curnode.InnerText.Split('+', StringSplitOptions.None);
                                foreach (String sn in snext)
                                {
                                    if (sn != "")
                                    {
                                        String tempsn1 = sn.Remove(0, sn.IndexOf('_') + 1);
                                        insConnect = insConnect + "var connector_startup_" + sn + "=graph.insertEdge(parent, null, '',System_startup," + tempsn1.Remove(tempsn1.LastIndexOf('_')) + "); ";
                                    }
                                }
                            }
                            // Each task's JavaScript variable is named after the task, so task
                            // names must be valid JavaScript identifiers and distinct for the
                            // generated script to run.
                            XmlNodeList nodes = xRoot2?.SelectNodes("task");

                            foreach (XmlNode node in nodes)
                            {

                                curnode = node.SelectSingleNode("name");
                                if (curnode != null)
                                {
                                    curname = curnode.InnerText;
                                    curnode = node.SelectSingleNode("position");
                                    // Position defaults to "10,10" when missing and is inserted as
                                    // two arguments, x and y.
                                    curpos = "10,10";
                                    if (curnode != null)
                                    {
                                        curpos = curnode.InnerText;
                                    }
                                    curnode = node.SelectSingleNode("type");

                                    if (curnode != null)
                                    {
                                        dbglevel += ">" + curname;
                                        // The type selects shape and colour; a type not listed
                                        // here emits no vertex for the task.
                                        if (curnode.InnerText == "script")
                                        {
                                            insTag += "var " + curname + "= graph.insertVertex(parent, null, '" + curname + "', " + curpos + ", 80, 30, 'shape=triangle;fillColor=yellow;type=script'); ";
                                        }
                                        if (curnode.InnerText == "timer")
                                        {
                                            insTag += "var " + curname + " = graph.insertVertex(parent, null, '" + curname + "', " + curpos + ", 80, 30, 'shape=ellipse;fillColor=SpringGreen;type=timer'); ";
                                        }
                                        if (curnode.InnerText == "clock")
                                        {
                                            insTag += "var " + curname + " = graph.insertVertex(parent, null, '" + curname + "', " + curpos + ", 80, 30, 'shape=ellipse;fillColor=yellow;type=clock'); ";
                                        }
                                        if (curnode.InnerText == "change")
                                        {
                                            insTag += "var " + curname + " = graph.insertVertex(parent, null, '" + curname + "', " + curpos + ", 80, 30, 'shape=ellipse;fillColor=white;type=change'); ";
                                        }
                                        if (curnode.InnerText == "alarm")
                                        {
                                            insTag += "var " + curname + " = graph.insertVertex(parent, null, '" + curname + "', " + curpos + ", 80, 30, 'shape=rectangle;fillColor=Salmon;type=alarm'); ";
                                        }
                                        if (curnode.InnerText == "trend")
                                        {
                                            insTag += "var " + curname + " = graph.insertVertex(parent, null, '" + curname + "', " + curpos + ", 80, 30, 'shape=rectangle;fillColor=SpringGreen;type=trend'); ";
                                        }
                                        if (curnode.InnerText == "message")
                                        {
                                            insTag += "var " + curname + " = graph.insertVertex(parent, null, '" + curname + "', " + curpos + ", 80, 30, 'shape=rectangle;fillColor=yellow;type=message'); ";
                                        }
                                        if (curnode.InnerText == "file")
                                        {
                                            insTag += "var " + curname + " = graph.insertVertex(parent, null, '" + curname + "', " + curpos + ", 80, 30, 'shape=triangle;fillColor=white;type=file'); ";
                                        }
                                        if (curnode.InnerText == "io")
                                        {
                                            insTag += "var " + curname + " = graph.insertVertex(parent, null, '" + curname + "', " + curpos + ", 80, 30, 'shape=rectangle;type=io'); ";
                                        }

                                    }
                                    curnode = node.SelectSingleNode("next");
                                    if (curnode != null)
                                    {
                                        // Plain successors are stored raw, so each name is used
                                        // directly as the target variable; ks keeps the connector
                                        // variable names distinct.
                                        String[] snext = curnode.InnerText.Split('+', StringSplitOptions.None);
                                        int ks = 0;
                                        foreach (String sn in snext)
                                        {
                                            insConnect = insConnect + "var connector_" + sn + ks.ToString() + "=graph.insertEdge(parent, null, ''," + curname + "," + sn + "); ";
                                            ks++;
                                        }
                                    }
                                    curnode = node.SelectSingleNode("nextcondition");
                                    if (curnode != null)
                                    {
                                        String[] snext = curnode.InnerText.Split(Convert.ToChar(9), StringSplitOptions.None);
                                        String[] curposxy = curpos.Split(',', StringSplitOptions.None);
                                        // The condition diamond is drawn 40 below its task:
                                        // position "100,50" gives "100,90"; the y part must parse
                                        // as an integer.
                                        String condpos = curposxy[0] + "," + (Convert.ToInt32(curposxy[1]) + 40).ToString();
                                        // The label is escaped for backslashes and single quotes
                                        // because it is placed inside a single-quoted JavaScript
                                        // string.
                                        insTag += "var " + curname + "_condition = graph.insertVertex(parent, null, '" + snext[0].Replace("\\", "\\\\").Replace("'", "\\'") + "', " + condpos + ", 80, 30, 'shape=rhombus;fillColor=white;type=condition'); ";
                                        insConnect = insConnect + "var connectorn_" + curname + "=graph.insertEdge(parent, null, ''," + curname + "," + curname + "_condition); ";
                                        // The second tab field (NEXT0) becomes edges labelled 'No'
                                        // and the third (NEXT1) edges labelled 'Yes', each target
                                        // unwrapped from its System_..._Exec form.
                                        if (snext.Length > 1)
                                        {
                                            String[] snext1 = snext[1].Split('+', StringSplitOptions.None);
                                            int k1 = 0;
                                            foreach (String sn in snext1)
                                            {
                                            String tempSN = sn.Remove(0, sn.IndexOf('_') + 1);
                                                insConnect = insConnect + "var connectorn_" + sn + k1.ToString() + "=graph.insertEdge(parent, null, 'No'," + curname + "_condition," + tempSN.Remove(tempSN.LastIndexOf('_')) + "); ";
                                                k1++;
                                            }
                                        }
                                        if (snext.Length > 2)
                                        {
                                            String[] snext1 = snext[2].Split('+', StringSplitOptions.None);
                                            int k1 = 0;
                                            foreach (String sn in snext1)
                                            {
                                                String tempSN = sn.Remove(0, sn.IndexOf('_') + 1);
                                                insConnect = insConnect + "var connectory_" + sn + k1.ToString() + "=graph.insertEdge(parent, null, 'Yes'," + curname + "_condition," + tempSN.Remove(tempSN.LastIndexOf('_')) + "); ";
                                                k1++;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Vertex calls are placed before edge calls because the edges refer to the
                        // vertex variables.
                        Response = Response.Replace("<INCCONTENT>", insTag+insConnect);
                    }
                }

                // Page list: POST can delete or create a page in the project's www folder, then
                // every request gets the current list of pages.
                if (RequestedUri == "/www.html")
                    {    

                    //Читаем список файлов
                    if (type.Trim() == "POST")
                    {
                        String pars = CurrentRequest.Substring(CurrentRequest.LastIndexOf('\n') + 1);
                        pars = url2string(pars);
                        String delfile = "";
                        if (pars.Length > 2)
                        {
                            String[] results = pars.Split('=', StringSplitOptions.None);
                            if (results[0] == "del")
                            {
                                delfile = results[1];
                                if (delfile == Path.GetFileName(delfile) && File.Exists(WebEditor.ProjectPath + "/www/" + delfile))
                                {
                                    File.Delete(WebEditor.ProjectPath + "/www/" + delfile);
                                }
                            }

                            if (results[0] == "new")
                            {
                                delfile = results[1];
                                String x = "<!DOCTYPE html>\r\n" +
                                         "<html>\r\n" +
                                         "<head>\r\n"+
                                         "<title></title>\r\n"+
                                         "<meta charset = \"utf-8\">\r\n"+
                                         "<script>\r\n"+
                                         "</script>\r\n" +
                                         "<style> </style>\r\n"+
                                         "</head>\r\n"+
                                         "<body>\r\n"+
                                         "</body>\r\n" +
                                         "</html>";
                                if (delfile == Path.GetFileName(delfile)) File.WriteAllText(WebEditor.ProjectPath + "/www/" + delfile, x);
                            }
                        }
                    }
                    // The template and the listing are read after any change, so the response
                    // shows the result.
                    Response = File.ReadAllText(FilePath);
                    // *.html files are listed before *.htm files; i numbers the rows across both
                    // lists and is the index passed to selectline.
                    string[] fileEntries = Directory.GetFiles(WebEditor.ProjectPath + "/www/", "*.html");
                    string temp="";
                    string fname;
                    int i = 0;

                    foreach (string x in fileEntries)
                    {
                        // The displayed name is the part after the last '/'.
                        fname = x.Substring(x.LastIndexOf('/') + 1);
                        temp =temp+ "<tr onclick =\"selectline(this,"+i.ToString()+")\"><td>" + fname + "</td></tr>";
                        i++;
                    }
                    fileEntries = Directory.GetFiles(WebEditor.ProjectPath + "/www/", "*.htm");

                    foreach (string x in fileEntries)
                    {
                        fname = x.Substring(x.LastIndexOf('/') + 1);
                        temp = temp + "<tr onclick =\"selectline(this," + i.ToString() + ")\"><td>" + fname + "</td></tr>";
                        i++;
                    }
                    Response = Response.Replace("<INCCONTENT>", temp);
                }

                // Tag table built from tagl.txt, one row per line.
                if (RequestedUri == "/tags.html")
                {
                    Response = File.ReadAllText(FilePath);
                    string temp = "";
                    int i = 0;
                    dbglevel = "Попытка загрузки файла " + WebEditor.ProjectPath + "tagl.txt";
                    foreach (string x in File.ReadLines(WebEditor.ProjectPath + "tagl.txt")){
                        // tagl.txt holds one tag per line with tab-separated fields; a line needs
                        // at least five fields, and a sixth (description) is optional and shown
                        // blank when absent.
                        string[] fields = x.Split(Convert.ToChar(9));
                        // selecttag receives the zero-based row index while the first column shows
                        // i+1, the same one-based number that tagedit.html takes as ind and del.
                        temp = temp + "<tr onclick =\"selecttag(this," + i.ToString() + ")\"><td>"+(i+1).ToString()+"</td><td>" + fields[0] + "</td><td>" + fields[1] + "</td><td>" + fields[2]+"</td><td>"+fields[3]+"</td><td>"+fields[4] + "</td>";
                        if (fields.Length > 5) temp += "<td>" + fields[5] + "</td></tr>"; else temp +="<td>  </td></tr>";
                        i++;
                    }
                    Response = Response.Replace("<INCCONTENT>", temp);
                }

                // Finds where a tag name is used across task files, scripts, pages and tasks.xml.
                if (RequestedUri == "/tagsearch.html")
                {
                    Response = File.ReadAllText(FilePath);
                    // Expects the query piece taken from the request line in the form
                    // "name=value".
                    String[] parstext = parameters.Split('=', StringSplitOptions.None);
                    String resText = "";
                    if (parstext.Length == 2)
                    {
                        // Trim removes the trailing space that the request-line extraction leaves
                        // on the value.
                        String searchparam = parstext[1].ToLower().Trim();
                        // resText starts with the searched name and a line break; the final check
                        // compares against this prefix to tell whether anything was found.
                        resText += " " + searchparam + "<br>";
                        String fileText = "";
                        string[] fileEntries = Directory.GetFiles(WebEditor.ProjectPath + "tasks/", "*.xml");
                        foreach (string fn in fileEntries)
                        {
                            fileText = File.ReadAllText(fn);
                            // Task XML files match on ">" plus the name, an element text starting
                            // with it; scripts, www pages and tasks.xml below match on "$" plus
                            // the name. All comparisons are on lower-cased text.
                            if (fileText.ToLower().Contains(">"+searchparam)) resText += "Задача " + fn.Substring(fn.LastIndexOf('/') + 1) + "<br>";
                        }
                        fileEntries = Directory.GetFiles(WebEditor.ProjectPath + "tasks/", "*.js");
                        foreach (string fn in fileEntries)
                        {
                            fileText = File.ReadAllText(fn);
                            if (fileText.ToLower().Contains("$" + searchparam)) resText += "Задача " + fn.Substring(fn.LastIndexOf('/') + 1) + "<br>";
                        }

                        fileEntries = Directory.GetFiles(WebEditor.ProjectPath+"www/", "*.html");
                        foreach (string fn in fileEntries)
                        {
                            fileText = File.ReadAllText(fn);
                            if (fileText.ToLower().Contains("$" + searchparam)) resText += "Страница " + fn.Substring(fn.LastIndexOf('/') + 1) + "<br>";
                        }

                        fileText = File.ReadAllText(WebEditor.ProjectPath + "tasks.xml");
                        if (fileText.ToLower().Contains("$" + searchparam)) resText += "Логика задач и(или) фоновые задачи";
                    }
                    // The || short-circuits, so parstext[1] is read only when resText is
                    // non-empty, which happens only when parstext had two parts.
                    if (resText == "" || resText == " " + parstext[1].ToLower().Trim() + "<br>") resText = "Ничего Не Найдено";
                    Response = Response.Replace("<INCRESULT>", resText);
                }


                // Tag editor: POST deletes or writes one line of tagl.txt; errors are caught and
                // shown in <INCRESULT>.
                if (RequestedUri == "/tagedit.html")
                {
                    string resText = "";
                    try
                    {
                        Response = File.ReadAllText(FilePath);

                        if (type.Trim() == "POST")
                        {
                            resText = "OK";
                            String pars = CurrentRequest.Substring(CurrentRequest.LastIndexOf('\n') + 1);
                            pars = url2string(pars);
                            if (pars.Length > 2)
                            {
                                if (pars.Contains("del="))
                                {
                                    string[] delid = pars.Split('=', StringSplitOptions.None);
                                    if (delid.Length == 2)
                                    {
                                        int nd = Convert.ToInt32(delid[1]);
                                        string[] strTags = File.ReadAllLines(WebEditor.ProjectPath + "tagl.txt");
                                        string[] chgTags = new string[strTags.Length - 1];
                                        for (int i = 0, j = 0; j < strTags.Length; j++)
                                        {
                                            if (j != (nd - 1))
                                            {
                                                chgTags[i] = strTags[j];
                                                i++;
                                            }
                                        }
                                        dbglevel = "Попытка записи в файл " + WebEditor.ProjectPath + "tagl.txt";
                                        File.WriteAllLines(WebEditor.ProjectPath + "tagl.txt", chgTags);
                                    }
                                }
                                // An edit needs at least seven '&'-separated fields, ind, name,
                                // type, size, save, def and descr, in any order; a field missing
                                // from the body is written as empty.
                                String[] results = pars.Split('&', StringSplitOptions.None);
                                if (results.Length >= 7)
                                {
                                    String strTags = "";
                                    String[] strTagsarr = new String[6];
                                    Int32 id = 0;
                                    foreach (String result in results)
                                    {
                                        String[] results1 = result.Split('=', StringSplitOptions.None);
                                        if (results1[0] == "ind") id = Convert.ToInt32(results1[1]);
                                        if (results1[0] == "name") strTagsarr[0] = results1[1];
                                        if (results1[0] == "type") strTagsarr[1] = results1[1];
                                        if (results1[0] == "size") strTagsarr[2] = results1[1];
                                        if (results1[0] == "save") strTagsarr[3] = results1[1];
                                        if (results1[0] == "def") strTagsarr[4] = results1[1];
                                        if (results1[0] == "descr") strTagsarr[5] = results1[1];
                                    }
                                    // The line is written in the fixed order name, type, size,
                                    // save, def, descr, tab-separated, which is the layout
                                    // tags.html and the .taskjs check read back.
                                    for (int i = 0; i < strTagsarr.Length; i++)
                                    {
                                        strTags = strTags + strTagsarr[i];
                                        if (i < (strTagsarr.Length - 1)) strTags = strTags + Convert.ToChar(9);
                                    }

                                    string[] taglines1 = File.ReadAllLines(WebEditor.ProjectPath + "tagl.txt");

                                    // ind above 0 overwrites that one-based line; 0 or no ind
                                    // appends a new tag at the end.
                                    if (id > 0)
                                    {
                                        taglines1[id - 1] = strTags;
                                    }
                                    else
                                    {
                                        Array.Resize(ref taglines1, taglines1.Length + 1);
                                        taglines1[taglines1.Length - 1] = strTags;
                                    }
                                    File.WriteAllLines(WebEditor.ProjectPath + "tagl.txt", taglines1);
                                }
                                else if (!pars.Contains("del="))
                                {
                                    resText = "Неверный формат";
                                }
                            }
                            else
                            {
                                resText = "Неверный запрос";

                            }

                        }
                    }
                    catch (Exception ex0)
                    {
                        // The message shown in the page carries dbglevel and the full exception
                        // text.
                        resText = "Ошибка"+dbglevel+" : "+ex0;
                    }
                    Response = Response.Replace("<INCRESULT>", resText);
                }

                // Security settings page: POST changes project.xml, then the page shows the editor
                // password entry, runtime settings, groups and users.
                if (RequestedUri == "/security.html")
                {
                    string resText = "";
                    string projectfilepath = WebEditor.ProjectPath + "project.xml";
                    string grouplistTable = "";
                    string userlistTable = "";
                    string securityenabledstr = "0";
                    try
                    {
                        Response = File.ReadAllText(FilePath);
                        XmlDocument indexFile = new XmlDocument();
                        indexFile.Load(WebEditor.ProjectPath + "project.xml");
                        XmlElement xRoot1 = indexFile.DocumentElement;
                        if (xRoot1 != null)
                        {
                            // Each handler below tests for its own field name, so one body can
                            // trigger more than one; each saves project.xml on its own.
                            if (type.Trim() == "POST")
                            {
                                resText = "OK";
                                String pars = CurrentRequest.Substring(CurrentRequest.LastIndexOf('\n') + 1);
                                pars = url2string(pars);
                                if (pars.Length > 2)
                                {
                                    if (pars.Contains("rtsecenabled="))
                                    {
                                        // The value is taken from the last '&'-separated field of
                                        // the body, which therefore has to be the rtsecenabled
                                        // field.
                                        String[] results = pars.Split('&', StringSplitOptions.None);
                                        String[] resx = results[results.Length-1].Split('=', StringSplitOptions.None);
                                        if (resx.Length > 1)
                                        {
                                            String confsec = resx[1];
                                            // Any existing runtime/secenabled element is replaced
                                            // by a new one holding the submitted text; a
                                            // project.xml without a runtime element makes the
                                            // lookup throw into the catch below.
                                            XmlNode runtimeNode = xRoot1.SelectSingleNode("runtime");
                                            XmlNode secenabledNode = runtimeNode.SelectSingleNode("secenabled");
                                            if(secenabledNode!=null)runtimeNode?.RemoveChild(secenabledNode);
                                            XmlElement xRoot = indexFile.CreateElement("secenabled");
                                            XmlText newSecenabled = indexFile.CreateTextNode(confsec);
                                            xRoot.AppendChild(newSecenabled);
                                            runtimeNode?.AppendChild(xRoot);
                                            indexFile.Save(WebEditor.ProjectPath + "project.xml");
                                        }
                                    }
                                    if (pars.Contains("sessiontimeout="))
                                    {
                                        // Same handling as secenabled: the last field's value
                                        // replaces runtime/sessiontimeout.
                                        String[] results = pars.Split('&', StringSplitOptions.None);
                                        String[] resx = results[results.Length - 1].Split('=', StringSplitOptions.None);
                                        if (resx.Length > 1)
                                        {
                                            String contimeout = resx[1];
                                            XmlNode runtimeNode = xRoot1.SelectSingleNode("runtime");
                                            XmlNode timeoutNode = runtimeNode.SelectSingleNode("sessiontimeout");
                                            if (timeoutNode != null) runtimeNode?.RemoveChild(timeoutNode);
                                            XmlElement xRoot = indexFile.CreateElement("sessiontimeout");
                                            XmlText newTimeout = indexFile.CreateTextNode(contimeout);
                                            xRoot.AppendChild(newTimeout);
                                            runtimeNode?.AppendChild(xRoot);
                                            indexFile.Save(WebEditor.ProjectPath + "project.xml");
                                        }
                                    }

                                    // The new editor password is the text after the first '=' and
                                    // is stored only as the output of HashPassword.
                                    if (pars.Contains("devpassword="))
                                    {
                                        String[] results = pars.Split('=', StringSplitOptions.None);
                                        if (results.Length > 1)
                                        {
                                            String devpass = results[1];
                                            String devpasshash = HashPassword(devpass);
                                            XmlNode developmentNode = xRoot1.SelectSingleNode("development");
                                            XmlNode passwordNode = developmentNode.SelectSingleNode("password");
                                            developmentNode?.RemoveChild(passwordNode);
                                            XmlElement xRoot = indexFile.CreateElement("password");
                                            XmlText newpass = indexFile.CreateTextNode(devpasshash);
                                            xRoot.AppendChild(newpass);
                                            developmentNode?.AppendChild(xRoot);
                                            indexFile.Save(WebEditor.ProjectPath + "project.xml");
                                        }
                                    }

                                    // Removes the runtime group whose name attribute equals the
                                    // value; with no match the file is saved unchanged.
                                    if (pars.Contains("delgroup="))
                                    {
                                        String[] results = pars.Split('=', StringSplitOptions.None);
                                        if (results.Length > 1)
                                        {
                                            String result = results[1];
                                            XmlNode runtimeNode = xRoot1.SelectSingleNode("runtime");
                                            XmlNode groupNode = FindNodeByName(runtimeNode, "group", result);
                                            if (groupNode != null) runtimeNode.RemoveChild(groupNode);
                                            indexFile.Save(WebEditor.ProjectPath + "project.xml");
                                        }
                                    }
                                    // Same removal for users, matched by their name attribute.
                                    if (pars.Contains("deluser="))
                                    {
                                        String[] results = pars.Split('=', StringSplitOptions.None);
                                        if (results.Length > 1)
                                        {
                                            String result = results[1];
                                            XmlNode runtimeNode = xRoot1.SelectSingleNode("runtime");
                                            XmlNode userNode = FindNodeByName(runtimeNode, "user", result);
                                            if (userNode != null) runtimeNode.RemoveChild(userNode);
                                            indexFile.Save(WebEditor.ProjectPath + "project.xml");
                                        }
                                    }

                                }
                                else
                                {
                                    resText = "Неверный запрос";

                                }

                            }

                            // The display part reads the in-memory document, so changes made by
                            // this POST already show.
                            XmlNode passwordnode = xRoot1.SelectSingleNode("development");
                            if(passwordnode!=null)
                            {
                                XmlNode passnodex = passwordnode.SelectSingleNode("password");
                                // $devpassword receives the stored text, which after a change
                                // through this page is the Base64 hash rather than the password.
                                Response = Response.Replace("$devpassword", passnodex.InnerText);
                            
                                passwordnode = xRoot1.SelectSingleNode("runtime");
                                XmlNode enabled = passwordnode?.SelectSingleNode("secenabled");
                                if(enabled!=null)
                                {
                                securityenabledstr = enabled.InnerText;
                                }
                                enabled = passwordnode?.SelectSingleNode("sessiontimeout");
                                if(enabled!=null)
                                {
                                Response = Response.Replace("$sessiontimeout", enabled.InnerText);
                                }
                                XmlNodeList securitygrouplist = passwordnode?.SelectNodes("group");
                            if (securitygrouplist != null)
                            {
                                int i = 0;
                                foreach (XmlNode grouplist in securitygrouplist)
                                {
                                    // A group row needs the name attribute and both accesslevel
                                    // and defpage children; incomplete groups are skipped and do
                                    // not advance i.
                                    XmlNode namenode = grouplist.SelectSingleNode("@name");
                                    XmlNode accessnode = grouplist.SelectSingleNode("accesslevel");
                                    XmlNode defpnode = grouplist.SelectSingleNode("defpage");
                                    if (namenode != null && accessnode != null && defpnode != null)
                                    {
                                        grouplistTable = grouplistTable +  "<tr onclick =\"selectgroup(this," + i.ToString() + ")\"><td>" + namenode.InnerText + "</td><td>" + accessnode.InnerText + "</td><td>" + defpnode.InnerText + "</td></tr>";
                                        i++;
                                    }
                                }
                            }
                                XmlNodeList securityuserlist = passwordnode?.SelectNodes("user");
                            if (securityuserlist != null)
                            {
                                int i = 0;
                                foreach (XmlNode userlist in securityuserlist)
                                {
                                    XmlNode namenode = userlist.SelectSingleNode("@name");
                                    XmlNode mygroupnode = userlist.SelectSingleNode("mygroup");
                                    XmlNode contactnode = userlist.SelectSingleNode("contact");
                                    XmlNode fullnamenode = userlist.SelectSingleNode("fullname");
                                    string contact = "";
                                    string fullname = "";

                                    if (contactnode != null) contact = contactnode.InnerText;
                                    if (fullnamenode != null) fullname = fullnamenode.InnerText;
                                    // Users need a name attribute and a mygroup child; contact and
                                    // fullname default to empty.
                                    userlistTable = userlistTable + "<tr onclick =\"selectuser(this," + i.ToString() + ")\"><td>" + namenode.InnerText + "</td><td>" + mygroupnode.InnerText + "</td><td>" + contact + "</td><td>" + fullname + "</td></tr>";
                                    i++;
                                }
                            }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // After an exception the substitutions below still run, with whatever was
                        // gathered before the error.
                        resText = "Ошибка" + dbglevel;
                    }

                    Response = Response.Replace("$rtsecenabled", securityenabledstr);
                    Response = Response.Replace("<INCRESULT>", resText);
                    Response = Response.Replace("<INCCONTENT>", grouplistTable);
                    Response = Response.Replace("<INCCONTENT2>", userlistTable);
                }

                // Group editor: POST adds or replaces one runtime group in project.xml.
                if (RequestedUri == "/securitygredit.html")
                {
                    string resText = "";
                    Response = File.ReadAllText(FilePath);
                    if (type.Trim() == "POST")
                    {
                        resText = "OK";
                        String pars = CurrentRequest.Substring(CurrentRequest.LastIndexOf('\n') + 1);
                        pars = url2string(pars);
                        if (pars.Length > 2)
                        {
                            string rname = "";
                            string raccess = "0";
                            string rdefPage = "";
                                
                            String[] results = pars.Split('&', StringSplitOptions.None);
                            // At least three fields are needed; name, accesslevel and defpage are
                            // picked out by key, with accesslevel defaulting to "0".
                            if (results.Length >= 3)
                            {
                                    foreach (String x in results)
                                    {
                                        String[] results1 = x.Split('=', StringSplitOptions.None);
                                        if (results1[0] == "name") rname = results1[1];
                                        if (results1[0] == "accesslevel") raccess = results1[1];
                                        if (results1[0] == "defpage") rdefPage = results1[1];
                                    }
                                    XmlDocument indexFile = new XmlDocument();
                                    indexFile.Load(WebEditor.ProjectPath + "project.xml");
                                    XmlElement xRoot = indexFile.DocumentElement;
                                
                                if (xRoot != null)
                                {
                                    XmlNode runtimeNode = xRoot.SelectSingleNode("runtime");
                                    // Replace-or-add: a group with the same name is removed first
                                    // and the new one is appended at the end of runtime.
                                    XmlNode rGroup = FindNodeByName(runtimeNode, "group", rname);
                                    if (rGroup != null) runtimeNode.RemoveChild(rGroup);
                                    XmlElement thisNewGroup = indexFile.CreateElement("group");
                                    XmlAttribute thisNewN = indexFile.CreateAttribute("name");
                                    XmlText newN = indexFile.CreateTextNode(rname);
                                    thisNewN.AppendChild(newN);
                                    XmlElement thisNewAcc = indexFile.CreateElement("accesslevel");
                                    XmlText newAcc = indexFile.CreateTextNode(raccess);
                                    thisNewAcc.AppendChild(newAcc);

                                    XmlElement thisNewPage = indexFile.CreateElement("defpage");
                                    XmlText newPage = indexFile.CreateTextNode(rdefPage);
                                    thisNewPage.AppendChild(newPage);
                                    thisNewGroup.Attributes.Append(thisNewN);
                                    thisNewGroup.AppendChild(thisNewAcc);
                                    thisNewGroup.AppendChild(thisNewPage);
                                    runtimeNode?.AppendChild(thisNewGroup);
                                    indexFile.Save(WebEditor.ProjectPath + "project.xml");
                                    }

                             }
                             }

                        else
                        {
                            resText = "Неверный запрос";

                        }
                    }
                    Response = Response.Replace("<INCRESULT>", resText);
                    }

                // User editor: POST adds or replaces one runtime user, then the page gets the list
                // of groups and the selected user's contact details.
                if (RequestedUri == "/securityuseredit.html")
                    {
                    string resText = "";
                    string uselist = "";
                    Response = File.ReadAllText(FilePath);
                    XmlDocument indexFile = new XmlDocument();
                    indexFile.Load(WebEditor.ProjectPath + "project.xml");
                    XmlElement xRoot = indexFile.DocumentElement;
                    if (xRoot != null)
                    {
                        XmlNode runtimeNode = xRoot.SelectSingleNode("runtime");
                        XmlNodeList securitygrouplist = runtimeNode.SelectNodes("user");
                    
                        if (type.Trim() == "POST")
                        {
                            resText = "OK";
                            String pars = CurrentRequest.Substring(CurrentRequest.LastIndexOf('\n') + 1);
                            pars = url2string(pars);
                            if (pars.Length > 2)
                            {
                                string ruser = "";
                                string rmygroup = "";
                                string rpass = "";
                                string rpasshash = "";
                                string contact = "";
                                string fullname = "";
                                    
                                String[] results = pars.Split('&', StringSplitOptions.None);
                                
                                if (results.Length >= 3)
                                {
                                    foreach (String x in results)
                                    {
                                        String[] results1 = x.Split('=', StringSplitOptions.None);
                                        if (results1[0] == "name") ruser = results1[1];
                                        if (results1[0] == "mygroup") rmygroup = results1[1];
                                        if (results1[0] == "pass") rpass = results1[1];
                                        if (results1[0] == "contact") contact = results1[1];
                                        if (results1[0] == "fullname") fullname = results1[1];
                                    }
                                            
                                    // Same replace-or-add as for groups; the existing user's
                                    // stored hash is saved before the element is removed.
                                    XmlNode rUser = FindNodeByName(runtimeNode, "user", ruser);
                                    if (rUser != null)
                                    {
                                        XmlNode passwordxml = rUser.SelectSingleNode("pass");
                                        if (passwordxml != null && passwordxml.InnerText != "")
                                        {
                                            rpasshash = passwordxml.InnerText;
                                        }
                                        runtimeNode.RemoveChild(rUser);
                                    }
                                    XmlElement thisNewUser = indexFile.CreateElement("user");
                                    XmlAttribute thisNewN = indexFile.CreateAttribute("name");
                                    XmlText newN = indexFile.CreateTextNode(ruser);
                                    thisNewN.AppendChild(newN);

                                    XmlElement thisNewMygroup = indexFile.CreateElement("mygroup");
                                    XmlText newMygroup = indexFile.CreateTextNode(rmygroup);
                                    thisNewMygroup.AppendChild(newMygroup);

                                    XmlElement thisNewCont = indexFile.CreateElement("contact");
                                    XmlText newCont = indexFile.CreateTextNode(contact);
                                    thisNewCont.AppendChild(newCont);

                                    XmlElement thisNewName = indexFile.CreateElement("fullname");
                                    XmlText newName = indexFile.CreateTextNode(fullname);
                                    thisNewName.AppendChild(newName);



                                    XmlElement thisNewPass = indexFile.CreateElement("pass");
                                    String tmppsh = "";
                                    // An empty pass field keeps the previous hash (empty for a new
                                    // user); a non-empty one is hashed anew.
                                    if (rpass != "")
                                    {
                                        tmppsh = HashPassword(rpass);
                                    }
                                    else
                                    {
                                        tmppsh = rpasshash;
                                    }
                                    XmlText newPass = indexFile.CreateTextNode(tmppsh);
                                    thisNewPass.AppendChild(newPass);

                                    thisNewUser.Attributes.Append(thisNewN);
                                    thisNewUser.AppendChild(thisNewMygroup);
                                    thisNewUser.AppendChild(thisNewPass);
                                    thisNewUser.AppendChild(thisNewCont);
                                    thisNewUser.AppendChild(thisNewName);
                                    runtimeNode?.AppendChild(thisNewUser);
                                    indexFile.Save(WebEditor.ProjectPath + "project.xml");
                                    
                                }
                                        
                                    
                                
                            }
                            else
                            {
                                resText = "Неверный запрос";

                            }

                        }

                        // Every group with a name attribute becomes an option of the group
                        // selector.
                        securitygrouplist = runtimeNode?.SelectNodes("group");
                        if (securitygrouplist != null)
                        {
                            foreach (XmlNode grouplist in securitygrouplist)
                            {
                                XmlNode namenode = grouplist.SelectSingleNode("@name");
                                if (namenode != null)
                                {
                                    uselist = uselist + "<option value=\"" + namenode.InnerText + "\">" + namenode.InnerText + "</option>";
                                }
                            }
                        }
                            
                        string rddusercontact = "";
                        string rddfullname = "";
                        // The user to prefill is looked up by the second '&'-separated piece of
                        // the raw request text, which must equal a user name exactly to match.
                        String[] results2 = CurrentRequest.Split("&", StringSplitOptions.None);

                        if (results2.Length > 1)
                        {
                            XmlNode loginnode = FindNodeByName(runtimeNode, "user", results2[1]);
                            if (loginnode != null)
                            {
                                XmlNode contactnode = loginnode.SelectSingleNode("contact");
                                if (contactnode != null)
                                    rddusercontact = contactnode.InnerText;
                                XmlNode fullnamenode = loginnode.SelectSingleNode("fullname");
                                if (fullnamenode != null)
                                    rddfullname = fullnamenode.InnerText;
                            }
                        }
                        // With no matching user both placeholders are replaced by empty strings.
                        Response = Response.Replace("$INCCONTACT", rddusercontact);
                        Response = Response.Replace("$INCFULLNAME", rddfullname);
                        Response = Response.Replace("<INCCONTENT>",uselist);
                        Response = Response.Replace("<INCRESULT>", resText);

                    }
                }
               
                // Settings pages for background tasks kept as bgtask entries in tasks.xml; each
                // page edits the entry named after it.
                if (RequestedUri == "/webserver.html" || RequestedUri == "/storage.html" || RequestedUri == "/mailclient.html" 
                    || RequestedUri == "/telegrambot.html" || RequestedUri == "/sms.html")
                {
                    string resText = "";
                    string tasksxmlpath;
                    // Removes ".html" and the slash: "/webserver.html" gives "webserver", the name
                    // of the bgtask entry to edit.
                    string taskname = RequestedUri.Remove(RequestedUri.LastIndexOf('.'),5).Replace("/","");
                    tasksxmlpath = WebEditor.ProjectPath + "tasks.xml";
                    try
                    {
                        Response = File.ReadAllText(FilePath);
                        XmlDocument indexFile = new XmlDocument();
                        indexFile.Load(tasksxmlpath);
                        XmlElement xRoot1 = indexFile.DocumentElement;
                        if (xRoot1 != null)
                        {
                            XmlNodeList serverlist = xRoot1.SelectNodes("bgtask");

                            if (type.Trim() == "POST")
                            {
                                resText = "OK";
                                String pars = CurrentRequest.Substring(CurrentRequest.LastIndexOf('\n') + 1);
                                pars = url2string(pars);
                                if (pars.Length > 2)
                                {
                                    foreach (XmlNode x in serverlist)
                                    {
                                        // An entry matches when its first child is a name element
                                        // with that text; a POST with no matching entry changes
                                        // nothing yet still reports OK.
                                        if (x.ChildNodes[0].Name == "name" && x.ChildNodes[0].InnerText == taskname)
                                        {
                                            // The matched entry is replaced by a new one built
                                            // from the form: name first, then each field as an
                                            // element of the same name, in body order.
                                            xRoot1.RemoveChild(x);
                                            XmlElement xRoot = indexFile.CreateElement("bgtask");
                                            XmlElement snodename = indexFile.CreateElement("name");
                                            XmlText newName = indexFile.CreateTextNode(taskname);
                                            snodename.AppendChild(newName);
                                            xRoot.AppendChild(snodename);
                                            bool wflag = false;
                                            String[] results = pars.Split('&', StringSplitOptions.None);
                                            foreach (String result in results)
                                            {
                                                String[] results1 = result.Split('=', StringSplitOptions.None);
                                                snodename = indexFile.CreateElement(results1[0]);
                                                // Connection strings contain '=' themselves, so the
                                                // pieces after the first are rejoined:
                                                // "connectionstring=Server=a;Db=b" stores
                                                // "Server=a;Db=b"; other fields keep only the text
                                                // between their first and second '='.
                                                if (results1[0] == "connectionstring")
                                                {
                                                    for (int i = 2; i < results1.Length; i++)
                                                    {
                                                        results1[1] += "=" + results1[i];
                                                    }
                                                }
                                                newName = indexFile.CreateTextNode(results1[1]);
                                                snodename.AppendChild(newName);
                                                xRoot.AppendChild(snodename);
                                                if (results1[0] == "enabled") wflag = true;
                                            }
                                            // A body without an enabled field stores enabled as
                                            // "0".
                                            if (!wflag)
                                            {
                                                snodename = indexFile.CreateElement("enabled");
                                                newName = indexFile.CreateTextNode("0");
                                                snodename.AppendChild(newName);
                                                xRoot.AppendChild(snodename);
                                            }
                                            xRoot1.AppendChild(xRoot);
                                            indexFile.Save(tasksxmlpath);
                                            // Re-queries so the display loop below sees the new
                                            // entry.
                                            serverlist = xRoot1.SelectNodes("bgtask");
                                        }

                                    }
                                }
                                else
                                {
                                    resText = "Неверный запрос";

                                }
                                    
                            }
                            foreach (XmlNode x in serverlist)
                            {
                                if (x.ChildNodes[0].Name == "name" && x.ChildNodes[0].InnerText == taskname)
                                {
                                    for (int i = 1; i < x.ChildNodes.Count; i++)
                                    {
                                        // Each child after name fills the placeholder "$" plus its
                                        // element name, e.g. a port element fills $port.
                                        Response = Response.Replace("$" + x.ChildNodes[i].Name, x.ChildNodes[i].InnerText);
                                    }
                                }
                            }
                        }
                        else
                        {
                            resText = "Ошибка файла конфигурации задач";
               
                        }
                    }
                    catch (Exception)
                    {
                        resText = "Ошибка";
                    }
                    Response = Response.Replace("<INCRESULT>", resText);
                }

                // Generated pages are encoded with Encoding.Default, the header uses bare "\n"
                // line ends, and Content-Length counts the encoded body bytes.
                Byte[] rBody = System.Text.Encoding.Default.GetBytes(Response);
                string ResponsePage = "HTTP/1.1 200 OK\nContent-Type: " + ContextT +
                    "\nContent-Length: " + rBody.Length + "\n\n";

                Byte[] rBHEADER = System.Text.Encoding.ASCII.GetBytes(ResponsePage);
                Client.GetStream().Write(rBHEADER, 0, rBHEADER.Length);
                Client.GetStream().Write(rBody, 0, rBody.Length);
                // Closing here finishes every .html request, so the branches below never see one.
                Client.Close();
                return;
            }

            // Deletes the file of a task by name; the response template reports the outcome.
            if ((RequestedUri == "/deletetask.htm") && (type.Trim() == "POST")
                )
            {
                string resText = "OK";
                Response = File.ReadAllText(FilePath);
                String pars = CurrentRequest.Substring(CurrentRequest.LastIndexOf('\n') + 1);
                pars = url2string(pars);
                String sname = "";
                if (pars.Length > 2)
                {
                    String[] results1 = pars.Split('=', StringSplitOptions.None);
                    // The name is accepted only as a plain file name; otherwise sname stays empty.
                    if (results1[0] == "name" && results1[1] == Path.GetFileName(results1[1])) sname = results1[1];
                    // "condition" and names containing '$' have no file of their own; for other
                    // names the XML file is tried first, then the script.
                    if (sname != "condition" && !sname.Contains('$'))
                    {
                        if (File.Exists(WebEditor.ProjectPath + "tasks/" + sname + ".xml"))
                        {
                            File.Delete(WebEditor.ProjectPath + "tasks/" + sname + ".xml");
                        }
                        else
                        {
                            if (File.Exists(WebEditor.ProjectPath + "tasks/" + sname + ".js"))
                            {
                                File.Delete(WebEditor.ProjectPath + "tasks/" + sname + ".js");
                            }
                            else
                            {
                                resText = "Не найден файл";

                            }
                        }
                    }
                }
                Response = Response.Replace("<INCRESULT>", resText);
                Byte[] rBody = System.Text.Encoding.Default.GetBytes(Response);
                string ResponsePage = "HTTP/1.1 200 OK\nContent-Type: " + ContextT +
                                      "\nContent-Length: " + rBody.Length + "\n\n";

                Byte[] rBHEADER = System.Text.Encoding.ASCII.GetBytes(ResponsePage);
                Client.GetStream().Write(rBHEADER, 0, rBHEADER.Length);
                Client.GetStream().Write(rBody, 0, rBody.Length);
                Client.Close();
                return;
            }

            // Creates the file for a new task from its name, type and optional dll field.
            if ((RequestedUri == "/newtask.htm") && (type.Trim() == "POST")
               )
            {
                string resText = "OK";
                Response = File.ReadAllText(FilePath);
                String pars = CurrentRequest.Substring(CurrentRequest.LastIndexOf('\n') + 1);
                pars = url2string(pars);
                String sname = "";
                string dll = "";
                String taskFile = "";
                string ttype = "";
                if (pars.Length > 2)
                {
                    String[] results1 = pars.Split('&', StringSplitOptions.None);
                    foreach (String str in results1)
                    {
                        String[] results2 = str.Split('=', StringSplitOptions.None);
                        if (results2[0] == "name" && results2[1] == Path.GetFileName(results2[1])) sname = results2[1];
                        if (results2[0] == "tasktype") ttype = results2[1];
                        if (results2[0] == "dll") dll = results2[1];
                    }
                    // Condition and change tasks get no file.
                    if (ttype != "condition" && ttype != "change")
                    {
                        // Scripts live in tasks/<name>.js, every other type in tasks/<name>.xml.
                        if (ttype == "script") taskFile = WebEditor.ProjectPath + "tasks/" + sname +".js";
                        else taskFile = WebEditor.ProjectPath + "tasks/" + sname + ".xml";
                        
                        if (File.Exists(taskFile))
                        {
                            resText = "Задача уже существует";
                        }
                        else
                        {
                            if (sname == "" || ttype == "")
                            {
                                resText = "Задайте имя и тип задачи";
                            }
                            else
                            {
                                String res = " ";
                                // An XML task has its type as root element and a name child, so
                                // type timer with name T1 gives "<timer> <name>T1</name
                                // ></timer>"; io tasks also get a dll child, and scripts start
                                // with a comment line holding the name.
                                if (ttype!="script")  res = "<" + ttype + "> <name>" + sname + "</name ></" + ttype + ">";
                                else
                                {
                                    res = "//"+sname+"\r\n";
                                }
                                if(ttype=="io")  res = "<" + ttype + "> <name>" + sname + "</name ><dll>" + dll + "</dll></" + ttype + ">";
                                File.WriteAllText(taskFile, res);
                            }
                        }
                    }

                }
                Response = Response.Replace("<INCRESULT>", resText);
                Byte[] rBody = System.Text.Encoding.Default.GetBytes(Response);
                string ResponsePage = "HTTP/1.1 200 OK\nContent-Type: " + ContextT +
                                      "\nContent-Length: " + rBody.Length + "\n\n";

                Byte[] rBHEADER = System.Text.Encoding.ASCII.GetBytes(ResponsePage);
                Client.GetStream().Write(rBHEADER, 0, rBHEADER.Length);
                Client.GetStream().Write(rBody, 0, rBody.Length);
                Client.Close();
                return;
            }

            // Copies a task under a new name, adjusting the stored name for XML tasks.
            if ((RequestedUri == "/newtaskname.htm") && (type.Trim() == "POST")
               )
            {
                string resText = "OK";
                Response = File.ReadAllText(FilePath);
                String pars = CurrentRequest.Substring(CurrentRequest.LastIndexOf('\n') + 1);
                pars = url2string(pars);
                String sname = "";
                string soldname = "";
                String taskFile;
                string ttype = "";
                if (pars.Length > 2)
                {
                    String[] results1 = pars.Split('&', StringSplitOptions.None);
                    foreach (String str in results1)
                    {
                        String[] results2 = str.Split('=', StringSplitOptions.None);
                        if (results2[0] == "name") sname = results2[1];
                        if (results2[0] == "oldname") soldname = results2[1];
                    }
                    // Both names must be plain file names.
                    if (sname != Path.GetFileName(sname) || soldname != Path.GetFileName(soldname))
                    {
                        resText = "Ошибка запроса";
                    }
                    else if (soldname != "" && sname != "")
                    {
                        // Refused when a .js or .xml file of the new name already exists.
                        if (File.Exists(WebEditor.ProjectPath + "tasks/" + sname + ".js") || File.Exists(WebEditor.ProjectPath + "tasks/" + sname + ".xml"))
                        {
                            resText = "Такая задача уже существует!";
                        }
                        else
                        {
                            taskFile = WebEditor.ProjectPath + "tasks/" + soldname + ".js";
                            if (File.Exists(taskFile))
                            {
                                ttype = "script";
                                String oldTaskFile = taskFile;
                                taskFile = WebEditor.ProjectPath + "tasks/" + sname + ".js";
                                // The script is copied and the old file stays in place.
                                File.Copy(oldTaskFile, taskFile, true);
                            }
                            else
                            {
                                taskFile = WebEditor.ProjectPath + "tasks/" + soldname + ".xml";
                                if (File.Exists(taskFile))
                                {
                                    XmlDocument indexFile = new XmlDocument();
                                    indexFile.Load(taskFile);
                                    XmlElement xRoot = indexFile.DocumentElement;
                                    if (xRoot != null)
                                    {
                                        // For XML tasks the reported type is the root element
                                        // name; the name element is replaced, ending up as the
                                        // last child, and the document saved under the new name
                                        // while the old file stays.
                                        ttype = xRoot.Name;
                                        XmlNode namenode = xRoot.SelectSingleNode("name");
                                        if(namenode!=null) xRoot?.RemoveChild(namenode);
                                        XmlElement xEl = indexFile.CreateElement("name");
                                        XmlText newName = indexFile.CreateTextNode(sname);
                                        xEl.AppendChild(newName);
                                        xRoot?.AppendChild(xEl);
                                        taskFile = WebEditor.ProjectPath + "tasks/" + sname + ".xml";
                                        indexFile.Save(taskFile);
                                 
                                    }
                                }
                                else
                                {
                                    resText = "Исходный файл не найден";
                                }
                            }
                            
                        }

                    }

                }
                else {
                    resText = "Ошибка запроса";
                        }
                // <INCTYPE> receives "script", the XML root name, or an empty string when nothing
                // was copied.
                Response = Response.Replace("<INCTYPE>", ttype);
                Response = Response.Replace("<INCRESULT>", resText);
                Byte[] rBody = System.Text.Encoding.Default.GetBytes(Response);
                string ResponsePage = "HTTP/1.1 200 OK\nContent-Type: " + ContextT +
                                      "\nContent-Length: " + rBody.Length + "\n\n";

                Byte[] rBHEADER = System.Text.Encoding.ASCII.GetBytes(ResponsePage);
                Client.GetStream().Write(rBHEADER, 0, rBHEADER.Length);
                Client.GetStream().Write(rBody, 0, rBody.Length);
                Client.Close();
                return;
            }


            // Editor for the project's telegramscript.js: POST overwrites the file, every request
            // shows its current text.
            if ((RequestedUri == "/telegramscript.htm"))
            {
                Response = File.ReadAllText(FilePath);
                String telefile = WebEditor.ProjectPath + "telegramscript.js";
                string outtext = "";
                if (type.Trim() == "POST")
                {
                    string pars = CurrentRequest.Substring(CurrentRequest.LastIndexOf('\n') + 1);
                    pars = url2string(pars);
                    // The script is everything after the first '=' of the decoded body.
                    string res = pars.Remove(0,pars.IndexOf('=')+1);
                    System.IO.File.WriteAllText(telefile, res);
                }
                try
                { 
                    // A missing or unreadable file leaves the editor empty instead of failing the
                    // request.
                    string[] filescr = System.IO.File.ReadAllLines(telefile);
                    foreach (string line in filescr)
                    {
                        outtext = outtext + line + "\r\n";
                    }

                }
                catch (Exception)
                {
                }
                Response = Response.Replace("<INCCONTENT>", outtext);
                Byte[] rBody = Encoding.Default.GetBytes(Response);
                string ResponsePage = "HTTP/1.1 200 OK\nContent-Type: " + ContextT +
                                      "\nContent-Length: " + rBody.Length + "\n\n";

                Byte[] rBHEADER = Encoding.ASCII.GetBytes(ResponsePage);
                Client.GetStream().Write(rBHEADER, 0, rBHEADER.Length);
                Client.GetStream().Write(rBody, 0, rBody.Length);
                Client.Close();
                return;
            }

            // Script task editor: POST either saves the script or checks it by running it with
            // declared tag variables; the page shows the script and the check result.
            if (Ext == ".taskjs")
            {
                String filename,filename2;
                string stringerror = "";
                string uploadfile = "";
                bool buploaded = false;
                string uploaddata = "";
                // Derives the file from a URI with only its leading slash: "/pump.taskjs" loses
                // the slash to give "pump.taskjs", and cutting at the original dot index 5 keeps
                // "pump." because the string is now one shorter, so "js" completes tasks/pump.js.
                filename= WebEditor.ProjectPath+ "tasks/" + RequestedUri.Replace("/", "").Remove(RequestedUri.LastIndexOf("."))+"js";
                
                if (type.Trim() == "POST")
                {
                    string pars = CurrentRequest.Substring(CurrentRequest.LastIndexOf('\n') + 1);
                    pars = url2string(pars);
                    // The script is everything after the first '='; a trailing "&checkmyscript=0"
                    // or "&checkmyscript=1" selects saving or checking.
                    uploaddata = pars.Remove(0, pars.IndexOf('=') + 1);
                    if (uploaddata.Contains("&checkmyscript=0"))
                    {
                        uploaddata = uploaddata.Replace("&checkmyscript=0", "");
                        // Save mode writes the file without running it.
                        File.WriteAllText(filename, uploaddata);
                    }
                       else
                        {
                        uploaddata = uploaddata.Replace("&checkmyscript=1", "");
                        // Check mode never writes the file; the page shows the submitted text with
                        // the check result.
                        buploaded = true;
                        stringerror = "OK";
                        string srcdoc="";
                        // Tags appear in scripts as "$name", so after splitting on '$' every piece
                        // but the first begins with a tag name.
                        string[] src0 = uploaddata.Split(new Char[] { '$' }, StringSplitOptions.None);
                        Int32 present = 0;
                        string ss = " ~/\\+- <>=!*&?:;,.'''()" + "[" + "]" + "\r\n"+"\t";
                        char[] separators = ss.ToCharArray();
                        // The first character of the set is replaced by a double quote, so a quote
                        // also ends a tag name.
                        separators[0] = '\"';
                        List<myTags> lTags = new List<myTags>();
                        List<string> tagNamesList = new List<string>();
                        String[] values;
                        myTags tempMyTags;
                        // Every tagl.txt line needs at least five fields and a numeric third
                        // field, or the check throws into the outer 500 handler.
                        foreach (string line in File.ReadLines(WebEditor.ProjectPath + "tagl.txt"))
                        {
                            values = line.Split(Convert.ToChar(9), StringSplitOptions.None);
                            tempMyTags = new myTags();
                            tempMyTags.NAME = values[0];
                            tempMyTags.SIZE = Convert.ToInt32(values[2]);
                            tempMyTags.VALUE = values[4];
                            tempMyTags.TAGTYPE = values[1];

                            lTags.Add(tempMyTags);
                        }
                        string tagname = "";
                        foreach (String q in src0)
                        {
                            int ind,minind;
                            // A name ends at the first separator found after position 0; minind
                            // starts at 200, so a piece with no separator is cut to 200 characters
                            // only when longer. Example: "Temp1 + 5;" gives "Temp1".
                            minind = 200;
                        if (present > 0)
                            {
                                tagname = q.TrimEnd(' ');
                                for (int i = 0; i < separators.Length; i++)
                                {
                                    ind = tagname.IndexOf(separators[i]);
                                    if (ind < minind && ind>0)minind = ind;
                                }
                            if (minind < tagname.Length)tagname = tagname.Substring(0, minind);
                            int i1 = -1;
                            // Names must be 1 to 127 characters long, and a name already given a
                            // "let name=" line is not processed again.
                            if (tagname.Length > 0 && tagname.Length < 128 && !srcdoc.Contains("let " + tagname + "="))
                                {
                                i1 = lTags.FindIndex(x => x.NAME == tagname);
                                if (i1 > -1)
                                {
                                    // SIZE above 1 declares an array of SIZE copies of the initial
                                    // value, quoted for string tags: size 3, type string, value
                                    // abc gives let T=["abc","abc","abc"];.
                                    if (lTags[i1].SIZE > 1)
                                    {
                                        srcdoc = srcdoc + "let " + tagname + "=[";
                                            
                                        for (int j1 = 0; j1 < lTags[i1].SIZE; j1++)
                                        {
                                            if (lTags[i1].TAGTYPE=="string") srcdoc = srcdoc + "\"" + lTags[i1].VALUE + "\",";
                                            else srcdoc = srcdoc + lTags[i1].VALUE+",";
                                        }
                                        srcdoc = srcdoc.Remove(srcdoc.Length - 1, 1) + "];";
                                    }
                                    else
                                    {
                                        srcdoc = srcdoc + "let " + tagname + "=";
                                            if (lTags[i1].TAGTYPE == "string") srcdoc = srcdoc + "\"" + lTags[i1].VALUE + "\";";
                                            else
                                            {
                                                srcdoc = srcdoc + lTags[i1].VALUE + ";";
                                            }
                                        }
                                } else
                                {
                                    // Unknown names containing "system_" in any case are declared
                                    // as 0; any other unknown name sets the error text, the last
                                    // such name winning.
                                    if (tagname.ToLower().Contains("system_")) srcdoc = srcdoc + "let " + tagname + "=0;";
                                    else
                                    {
                                        stringerror = "Тег " + tagname + " не существует";
                                    }
                                  }
                                // Every name that passed the length and duplicate test is
                                // recorded, known or not, for reading back after the run.
                                tagNamesList.Add(tagname);
                                }
                            }
                            present++;
                        }
                        // Declarations go first and the '$' signs are stripped, so "$Temp1 + 5"
                        // runs as "Temp1 + 5" with Temp1 already defined.
                        string uploadstring = srcdoc+uploaddata.Replace("$","");

                        // Jint executes the script; any exception, a syntax error included,
                        // replaces the "OK" result with its text.
                        Engine engine = new Engine();
                        try
                        {
                            engine.Execute(uploadstring);
                            foreach (string tags in tagNamesList)
                            {
                                // Each recorded variable is read back from the engine after the
                                // run; an exception here is reported the same way as one from
                                // Execute.
                                engine.GetValue(tags).ToObject();
                            }
                        }
                        catch (Exception ex)
                        {

                            stringerror = ex.ToString();
                        }
                    }
                    
                }
                filename2 = WebEditor.wwwpath+"js.htm";
                Response= File.ReadAllText(filename2);
                // $name receives the task name: "pump.taskjs" cut at the original dot index minus
                // one, which is "pump".
                Response = Response.Replace("$name", RequestedUri.Replace("/", "").Remove(RequestedUri.LastIndexOf(".")-1));
                try
                {
                    if (buploaded)
                    {
                        uploadfile = uploaddata;
                    }
                    else
                    {
                        // Without a checked upload the editor shows the stored script; failure to
                        // read it gives 500.
                        String[] fileLines = File.ReadAllLines(filename);
                        foreach (string line in fileLines)
                        {
                            uploadfile = uploadfile + line + "\r\n";
                        }
                    }
                }
                catch (Exception)
                {
                    SendError(Client, 500);
                    return;
                }
                Response = Response.Replace("<INCCONTENT>", uploadfile);
                Response = Response.Replace("<INCRESULT>", stringerror);
                Byte[] rBody = System.Text.Encoding.Default.GetBytes(Response);
                string ResponsePage = "HTTP/1.1 200 OK\nContent-Type: " + ContextT +
                                    "\nContent-Length: " + rBody.Length + "\n\n";

                Byte[] rBHEADER = System.Text.Encoding.ASCII.GetBytes(ResponsePage);
                Client.GetStream().Write(rBHEADER, 0, rBHEADER.Length);
                Client.GetStream().Write(rBody, 0, rBody.Length);
                Client.Close();
                return;

            }

            // Settings editor for an XML task: POST updates fields or data rows in its file, then
            // the task's template is filled from the file.
            if (Ext == ".task")
            {
                XmlDocument tasksFile;
                String rHTML;
                
                // Same path derivation as for scripts: "/pump.task" becomes tasks/pump.xml.
                string tasksFilePath = WebEditor.ProjectPath + "tasks/" + RequestedUri.Replace("/", "").Remove(RequestedUri.LastIndexOf(".")) + "xml";
                tasksFile = new XmlDocument();
                dbglevel = "Попытка загрузки файла " + tasksFilePath;
                tasksFile.Load(tasksFilePath);
                
                XmlElement xRoot = tasksFile.DocumentElement;
                if (xRoot != null)
                {
                // Condition operators are stored as their index in this array; index 0 is empty
                // and also stands for any operator not listed.
                String[] logList = {"","<", "<=", ">=", ">", "==" , "!="};
                    
                    String htmlFilenameWithoutExtension;
                    

                    if (type.Trim() == "POST")
                    {
                        String pars = CurrentRequest.Substring(CurrentRequest.LastIndexOf('\n') + 1);
                        pars = url2string(pars);
                        if (pars.Length > 2)
                        {

                            String[] results = pars.Split('&', StringSplitOptions.None);
                            XmlElement xRoot1 = tasksFile.DocumentElement;
                            // A body whose first field is "data=1" replaces all data rows; any
                            // other body sets single fields.
                            if (results[0] == "data=1")
                            {
                                XmlNodeList dnlist = xRoot1?.SelectNodes("data");
                                foreach (XmlNode dn in dnlist)
                                    xRoot1?.RemoveChild(dn);
                                bool first1 = true;
                                bool completedata = false;
                                XmlElement newdata = tasksFile.CreateElement("data");
                                // Fields are handled in order: a non-empty tag starts a new row
                                // and appends the previous one, an empty tag stops collecting
                                // until the next non-empty tag, and each field while collecting,
                                // the tag itself included, becomes a child of the current row.
                                for (int i = 1; i < results.Length; i++)
                                {
                                    String[] result1 = results[i].Split('=', StringSplitOptions.None);
                                    if (result1.Length > 2)
                                    {
                                        // Values containing '=' are rejoined, so "value=a=b" keeps
                                        // "a=b".
                                        for (int j = 2; j < result1.Length; j++)
                                        {
                                            result1[1] = result1[1] + "=" + result1[j];
                                        }

                                    }
                                    if (result1[0] == "tag" && result1[1] != "")
                                    {
                                        completedata = true;
                                        if (!first1)
                                        {
                                            xRoot1?.AppendChild(newdata);
                                        }
                                        else
                                        {
                                            first1 = false;
                                        }
                                        newdata = tasksFile.CreateElement("data");
                                    }
                                    if (result1[0] == "tag" && result1[1] == "")
                                    {
                                        completedata = false;
                                    }
                                    if (completedata)
                                    {
                                        String tempdata;
                                        if (result1[0] == "condition")
                                        {
                                            // The operator is stored as its index, so "<=" is
                                            // stored as "2".
                                            tempdata = Math.Max(0, Array.IndexOf(logList, result1[1])).ToString();
                                        }
                                        else
                                        {
                                            tempdata = result1[1];
                                        }
                                        XmlElement specialnode = tasksFile.CreateElement(result1[0]);
                                        XmlText newtag1 = tasksFile.CreateTextNode(tempdata);
                                        specialnode.AppendChild(newtag1);
                                        newdata.AppendChild(specialnode);
                                    }
                                }
                                // The last row is appended after the loop; a body with no
                                // non-empty tag appends one empty data element.
                                xRoot1?.AppendChild(newdata);
                                dbglevel = "Попытка записи в файл " + tasksFilePath;
                                tasksFile.Save(tasksFilePath);
                            }
                            else
                            {
                                foreach (String result in results)
                                {
                                    String[] results1 = result.Split('=', StringSplitOptions.None);
                                    // Each "key=value" field with exactly one '=' replaces the
                                    // root child of that name, which moves to the end; the file is
                                    // saved after every field.
                                    if (results1.Length == 2)
                                    {
    
                                        XmlNode namenode = xRoot1.SelectSingleNode(results1[0]);
                                        if(namenode!=null) xRoot1?.RemoveChild(namenode);
                                        XmlElement specialnode = tasksFile.CreateElement(results1[0]);
                                        XmlText newtag1 = tasksFile.CreateTextNode(results1[1]);
                                        specialnode.AppendChild(newtag1);
                                        xRoot1?.AppendChild(specialnode);
                                    }
                                    dbglevel = "Попытка записи в файл " + tasksFilePath;
                                    tasksFile.Save(tasksFilePath);
                                }
                            }
                            // The saved file is loaded back before the page is built from it.
                            tasksFile.Load(tasksFilePath);
                        }
                    }
                    // io tasks use the template named by their dll child, every other type the one
                    // named after the root element, so a timer task uses timer.htm from wwwpath.
                    if (xRoot.Name == "io")
                    {
                        XmlNode dllnode = xRoot.SelectSingleNode("dll");
                        htmlFilenameWithoutExtension = dllnode.InnerText;
                    }
                    else
                    {
                    htmlFilenameWithoutExtension = xRoot.Name;
                    }
                    String webFilePath = WebEditor.wwwpath + htmlFilenameWithoutExtension + ".htm";
                    Response = File.ReadAllText(webFilePath);
                    XmlNodeList xlist = xRoot.SelectNodes("*");
                    rHTML = "";
                    foreach (XmlNode n in xlist)
                    {
                        if (n.Name == "data")
                        {
                            rHTML += "<tr>";
                            XmlNodeList xlist1 = n.SelectNodes("*");
                            foreach (XmlNode n1 in xlist1)
                            {
                                String res = "";
                                if (n1.Name == "condition")
                                {
                                    // The stored index is turned back into its operator and must
                                    // lie between 0 and 6.
                                    res = logList[Convert.ToInt32(n1.InnerText)];
                                }
                                else
                                {
                                    res = n1.InnerText;
                                }
                                // Each child of a data row becomes a text input named after the
                                // element and holding its value.
                                rHTML = rHTML + "<td><input type=\"text\" name=\"" + n1.Name + "\" value=\"" + res + "\"></td>";
                            }
                            rHTML += "</tr>";
                        }
                        else
                        {
                            // Other children replace the quoted placeholder "$" plus their name,
                            // so the template must have these placeholders inside double quotes.
                            Response = Response.Replace("\"$" + n.Name + "\"", "\"" + n.InnerText + "\"");
                        }
                    }

                    Response = Response.Replace("<INCCONTENT>", rHTML);

                }

                Byte[] rBody = System.Text.Encoding.Default.GetBytes(Response);
                string ResponsePage = "HTTP/1.1 200 OK\nContent-Type: " + ContextT +
                                    "\nContent-Length: " + rBody.Length + "\n\n";

                Byte[] rBHEADER = System.Text.Encoding.ASCII.GetBytes(ResponsePage);
                Client.GetStream().Write(rBHEADER, 0, rBHEADER.Length);
                Client.GetStream().Write(rBody, 0, rBody.Length);
                Client.Close();
                return;
            }


            // Page source editor: "/page.htmlsr" maps to www/page.html and "/page.htmsr" to
            // www/page.htm, the slash-free name being cut at the original dot index minus one
            // ("page") and the extension losing everything from its 's'.
            if (Ext == ".htmlsr" || Ext == ".htmsr")
            {
            //htmlsr -editor+save
            String filename = WebEditor.ProjectPath + "www/" + RequestedUri.Replace("/", "").Remove(RequestedUri.LastIndexOf(".")-1) + Ext.Remove(Ext.IndexOf("s"));

            if (type.Trim() == "POST")
            {
                string pars = CurrentRequest.Substring(CurrentRequest.LastIndexOf('\n') + 1);
                pars = url2string(pars);
                // POST overwrites the page with everything after the first '=' of the decoded
                // body.
                string res = pars.Remove(0, pars.IndexOf('=') + 1);
                dbglevel = "Попытка записи в файл " + filename;
                System.IO.File.WriteAllText(filename, res);
            }
            String filename2 = WebEditor.wwwpath + "html.htm";
            String uploaddata = "";
            Response = File.ReadAllText(filename2);
            // $name receives the page name without extension, as for scripts.
            Response = Response.Replace("$name", RequestedUri.Replace("/", "").Remove(RequestedUri.LastIndexOf(".") - 1));
                try
                {
                    dbglevel = "Попытка загрузки файла " + filename;
                    String[] fileLines = File.ReadAllLines(filename);
                    foreach (string line in fileLines)
                    {
                        uploaddata = uploaddata + line + "\r\n";
                    }

                }
                catch (Exception)
                {
                    // A page file that cannot be read gives 500.
                    SendError(Client, 500);
                    return;
                }
            Response = Response.Replace("<INCCONTENT>", uploaddata);
            Byte[] rBody = System.Text.Encoding.Default.GetBytes(Response);
                string ResponsePage = "HTTP/1.1 200 OK\nContent-Type: " + ContextT +
                                    "\nContent-Length: " + rBody.Length + "\n\n";

                Byte[] rBHEADER = System.Text.Encoding.ASCII.GetBytes(ResponsePage);
                Client.GetStream().Write(rBHEADER, 0, rBHEADER.Length);
                Client.GetStream().Write(rBody, 0, rBody.Length);
                Client.Close();
                return;

            }

                //FileStream для значимого содержимого
                FileStream FS;
                try
                { //Открыть запрошенный файл
                    // Plain files are opened read-only with shared read access; an open failure is
                    // answered with 500.
                    FS = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);

                }
                catch (Exception)
                { //Если ошибка - отправить ответ об ошибке (внутренней)
                  //Такой как нет памяти, невозможно прочитать файл и так далее
                    SendError(Client, 500);
                    return;
                }

                // Переменная ответа от сервера с заголовком и прочим
                // Форматирование:
                //      1)Заголовок ответа от сервера HTTP/1.1 на запрос OK
                //      2)Тип файла
                //      3)Длина файла
                //      4)Пустая строка - это чтоб от тела ответа отделить заголовок
                // Эти числа далее в байты и отправим
                String ServerResponse = "HTTP/1.1 200 OK\nContent-Type: " + ContextT + "\nContent-Length: " + FS.Length + "\n\n";
                // Преобразовать заголовок ответа в массив байтов
                Byte[] ResponseHEADER = System.Text.Encoding.ASCII.GetBytes(ServerResponse);

                // The header goes first with the file length as Content-Length, then the file in
                // chunks of up to the buffer size; the file is closed in finally and the
                // connection after the outer try.
                try
                {
                    // Отправить заголовок
                    Client.GetStream().Write(ResponseHEADER, 0, ResponseHEADER.Length);
                    // Отправить файл
                    while (FS.Position < FS.Length)
                    {
                        // Считать содержимое файла в буфер
                        Count = FS.Read(Buffer, 0, Buffer.Length);
                        // Отправить содержимое файла клиенту
                        Client.GetStream().Write(Buffer, 0, Count);
                    }
                }
                finally
                {
                    // Закрыть файл
                    FS.Close();
                }
            

        }
        catch
        {
            // Any exception not handled above is logged with dbglevel and answered with 500; if
            // writing the error fails too, the connection is only closed.
            Console.WriteLine("WebServer Internal Error "+dbglevel);
            try { SendError(Client, 500); } catch { Client.Close(); }
            return;
        }

        // Закрыть подключение
        Client.Close();
    }
    /// <summary>
    /// Writes a minimal HTML error page with the given status and closes the connection; the reason
    /// text is the HttpStatusCode enum name, so 404 gives "404 NotFound" and 500 gives "500
    /// InternalServerError".
    /// </summary>
    private void SendError(TcpClient Client, int Code)
    {

        string CodeStr = Code + " " + ((HttpStatusCode)Code).ToString();

        // Формирование страницы ответа
        // Код страницы
        string Html = "<html><body><h1>" + CodeStr + "</h1></body></html>";
        // Ответ, заголовок ответа сервера + страница ответа
        string Str = "HTTP/1.1 " + CodeStr + "\nContent-type: text/html\nContent-Length:" + Html.Length +
                     "\n\n" + Html;
        // Байтовый тип ответа, чтобы использованием метода Write отправить ответ
        Byte[] Buffer = System.Text.Encoding.ASCII.GetBytes(Str);
        // Отправить данные
        Client.GetStream().Write(Buffer, 0, Buffer.Length);
        // Закрыть соединение
        Client.Close();
    }

    // Поиск дочернего элемента по значению атрибута name
    private static XmlNode FindNodeByName(XmlNode parent, string element, string name)
    {
        // Returns the first child of the given element name whose name attribute equals name, or
        // null when none does; a child without the attribute never matches a non-null name.
        foreach (XmlNode node in parent.SelectNodes(element))
        {
            if (node.Attributes?["name"]?.Value == name) return node;
        }
        return null;
    }

    /// <summary>
    /// Декодирование строки из URL-кодировки
    /// </summary>
    /// <param name="urlquery"></param>
    static string url2string(string urlquery)
    {
        // Decodes a fixed list of percent-escapes by plain replacement in this order: '+' becomes
        // a space before "%2B" becomes '+', so an encoded plus survives, and "%25" is replaced
        // last, so "%2520" ends as "%20" rather than a space. Escapes not listed, and lower-case
        // hex such as "%2f", stay as they are.
        urlquery = urlquery.Replace("%20", " ");
        urlquery = urlquery.Replace("+", " ");
        urlquery = urlquery.Replace("%21", "!");
        urlquery = urlquery.Replace("%22", "\"");
        urlquery = urlquery.Replace("%23", "#");
        urlquery = urlquery.Replace("%24", "$");
        urlquery = urlquery.Replace("%26", "&");
        urlquery = urlquery.Replace("%27", "'");
        urlquery = urlquery.Replace("%28", "(");
        urlquery = urlquery.Replace("%29", ")");
        urlquery = urlquery.Replace("%2A", "*");
        urlquery = urlquery.Replace("%2B", "+");
        urlquery = urlquery.Replace("%2C", ",");
        urlquery = urlquery.Replace("%2F", "/");
        urlquery = urlquery.Replace("%3A", ":");
        urlquery = urlquery.Replace("%3B", ";");
        urlquery = urlquery.Replace("%3C", "<");
        urlquery = urlquery.Replace("%3D", "=");
        urlquery = urlquery.Replace("%3E", ">");
        urlquery = urlquery.Replace("%3F", "?");
        urlquery = urlquery.Replace("%40", "@");
        urlquery = urlquery.Replace("%5C", "\\");
        urlquery = urlquery.Replace("%5B", "[");
        urlquery = urlquery.Replace("%5D", "]");
        urlquery = urlquery.Replace("%5E", "^");
        urlquery = urlquery.Replace("%60", "`");
        urlquery = urlquery.Replace("%7B", "{");
        urlquery = urlquery.Replace("%7C", "|");
        urlquery = urlquery.Replace("%7D", "}");
        urlquery = urlquery.Replace("%7E", "~");
        // Only the pair "%0D%0A" is turned into Environment.NewLine; a lone "%0A" or "%0D" stays
        // encoded.
        urlquery = urlquery.Replace("%0D%0A", Environment.NewLine);
        // Cyrillic letters are matched as their two-byte UTF-8 escapes, one replacement per
        // letter.
        urlquery = urlquery.Replace("%D0%B0", "а");
        urlquery = urlquery.Replace("%D0%B1", "б");
        urlquery = urlquery.Replace("%D0%B2", "в");
        urlquery = urlquery.Replace("%D0%B3", "г");
        urlquery = urlquery.Replace("%D0%B4", "д");
        urlquery = urlquery.Replace("%D0%B5", "е");
        urlquery = urlquery.Replace("%D1%91", "ё");
        urlquery = urlquery.Replace("%D0%B6", "ж");
        urlquery = urlquery.Replace("%D0%B7", "з");
        urlquery = urlquery.Replace("%D0%B8", "и");
        urlquery = urlquery.Replace("%D0%B9", "й");
        urlquery = urlquery.Replace("%D0%BA", "к");
        urlquery = urlquery.Replace("%D0%BB", "л");
        urlquery = urlquery.Replace("%D0%BC", "м");
        urlquery = urlquery.Replace("%D0%BD", "н");
        urlquery = urlquery.Replace("%D0%BE", "о");
        urlquery = urlquery.Replace("%D0%BF", "п");
        urlquery = urlquery.Replace("%D1%80", "р");
        urlquery = urlquery.Replace("%D1%81", "с");
        urlquery = urlquery.Replace("%D1%82", "т");
        urlquery = urlquery.Replace("%D1%83", "у");
        urlquery = urlquery.Replace("%D1%84", "ф");
        urlquery = urlquery.Replace("%D1%85", "х");
        urlquery = urlquery.Replace("%D1%86", "ц");
        urlquery = urlquery.Replace("%D1%87", "ч");
        urlquery = urlquery.Replace("%D1%88", "ш");
        urlquery = urlquery.Replace("%D1%89", "щ");
        urlquery = urlquery.Replace("%D1%8A", "ъ");
        urlquery = urlquery.Replace("%D1%8B", "ы");
        urlquery = urlquery.Replace("%D1%8C", "ь");
        urlquery = urlquery.Replace("%D1%8D", "э");
        urlquery = urlquery.Replace("%D1%8E", "ю");
        urlquery = urlquery.Replace("%D1%8F", "я");
        urlquery = urlquery.Replace("%D0%90", "А");
        urlquery = urlquery.Replace("%D0%91", "Б");
        urlquery = urlquery.Replace("%D0%92", "В");
        urlquery = urlquery.Replace("%D0%93", "Г");
        urlquery = urlquery.Replace("%D0%94", "Д");
        urlquery = urlquery.Replace("%D0%95", "Е");
        urlquery = urlquery.Replace("%D0%81", "Ё");
        urlquery = urlquery.Replace("%D0%96", "Ж");
        urlquery = urlquery.Replace("%D0%97", "З");
        urlquery = urlquery.Replace("%D0%98", "И");
        urlquery = urlquery.Replace("%D0%99", "Й");
        urlquery = urlquery.Replace("%D0%9A", "К");
        urlquery = urlquery.Replace("%D0%9B", "Л");
        urlquery = urlquery.Replace("%D0%9C", "М");
        urlquery = urlquery.Replace("%D0%9D", "Н");
        urlquery = urlquery.Replace("%D0%9E", "О");
        urlquery = urlquery.Replace("%D0%9F", "П");
        urlquery = urlquery.Replace("%D0%A0", "Р");
        urlquery = urlquery.Replace("%D0%A1", "С");
        urlquery = urlquery.Replace("%D0%A2", "Т");
        urlquery = urlquery.Replace("%D0%A3", "У");
        urlquery = urlquery.Replace("%D0%A4", "Ф");
        urlquery = urlquery.Replace("%D0%A5", "Х");
        urlquery = urlquery.Replace("%D0%A6", "Ц");
        urlquery = urlquery.Replace("%D0%A7", "Ч");
        urlquery = urlquery.Replace("%D0%A8", "Ш");
        urlquery = urlquery.Replace("%D0%A9", "Щ");
        urlquery = urlquery.Replace("%D0%AA", "Ъ");
        urlquery = urlquery.Replace("%D0%AB", "Ы");
        urlquery = urlquery.Replace("%D0%AC", "Ь");
        urlquery = urlquery.Replace("%D0%AD", "Э");
        urlquery = urlquery.Replace("%D0%AE", "Ю");
        urlquery = urlquery.Replace("%D0%AF", "Я");
        return urlquery.Replace("%25", "%");
    }
    /// <summary>
    /// Returns Base64 of 49 bytes: a zero marker byte, a 16-byte random salt and a 32-byte PBKDF2
    /// subkey computed with DbIterationCount rounds; VerifyHashedPassword expects exactly this
    /// layout, and the text is 68 characters long.
    /// </summary>
    public static string HashPassword(string password)
    {
        if (password == null)
        {
            throw new ArgumentNullException(nameof(password));
        }

        byte[] salt; byte[] subkey;
        // Given a salt size, Rfc2898DeriveBytes generates the random salt itself.
        using (var deriveBytes = new Rfc2898DeriveBytes(password, SaltSize, DbIterationCount))
        {
            salt = deriveBytes.Salt;
            subkey = deriveBytes.GetBytes(HashSize);
        }

        // Byte 0 is never written and keeps its default 0, the marker the verifier checks.
        var outputBytes = new byte[1 + SaltSize + HashSize];
        Buffer.BlockCopy(salt, 0, outputBytes, 1, SaltSize);
        Buffer.BlockCopy(subkey, 0, outputBytes, 1 + SaltSize, HashSize);
        return Convert.ToBase64String(outputBytes);
    }

    /// <summary>
    /// These sizes and the iteration count define the stored hash format; changing any of them
    /// makes hashes already saved in project.xml fail verification.
    /// </summary>
    const int SaltSize = 16;
    const int HashSize = 32;
    const int DbIterationCount = 1000;
    /// <summary>
    /// Returns false for a null hash, a wrong decoded length or a non-zero marker; otherwise it
    /// recomputes the subkey from the password and the stored salt and compares. Text that is not
    /// valid Base64 makes FromBase64String throw a FormatException.
    /// </summary>
    public static bool VerifyHashedPassword(string hashedPassword, string password)
    {
        if (hashedPassword == null)
        {
            return false;
        }
        if (password == null)
        {
            throw new ArgumentNullException(nameof(password));
        }

        var decodedHashedPassword = Convert.FromBase64String(hashedPassword);
        if (decodedHashedPassword.Length != (1 + SaltSize + HashSize))
        {
            return false;
        }
        // Hashed password must have zero marker
        if (decodedHashedPassword[0] != 0x00)
        {
            return false;
        }

        // Read the salt: must be >= 128 bits
        var salt = new byte[SaltSize];
        Buffer.BlockCopy(decodedHashedPassword, 1, salt, 0, SaltSize);
        // Read the subkey (the rest of the payload): must be >= 128 bits
        var expectedSubkey = new byte[HashSize];
        Buffer.BlockCopy(decodedHashedPassword, 1 + SaltSize, expectedSubkey, 0, HashSize);

        // Hash the incoming password and verify it
        byte[] actualSubkey;
        using (var deriveBytes = new Rfc2898DeriveBytes(password, salt, DbIterationCount))
        {
            actualSubkey = deriveBytes.GetBytes(HashSize);
        }
        // The password matches when the recomputed 32-byte subkey equals the stored one byte for
        // byte.
        return expectedSubkey.SequenceEqual(actualSubkey);
    }

}
