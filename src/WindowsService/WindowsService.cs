/*
 * Runs as a Windows service that polls a point-of-sale back-office HTTP API for events and
 * forwards each one as an XML transaction over TCP to an address set per terminal. Startup runs on
 * a worker thread. It reads host settings from an XML file beside the assembly, checks the
 * licence, and pulls terminals, users and discount types through SQL queries sent to a maintenance
 * endpoint, merging the terminals into Settings.xml. A 3-second timer then retries until it gets
 * an auth token, loads event metadata and the current event revision, and starts a 500 ms event
 * poll plus a 2-minute refresh of the reference data, while a 3-minute timer rechecks the licence.
 * The timer callbacks share all state through fields: the token, Revision, the group metadata, the
 * terminal, user and discount lists, and the licence flag that gates every send.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Timers;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.IO;
using DocLoader;
using sydaNia;
using iTrassir;
using iTrassir.Class;
using System.ServiceProcess;

namespace WindowsService {
    /// <summary>
    /// Most members are static, so the timer callbacks and the static request helpers work on one
    /// shared copy of the state.
    /// </summary>
    class WindowsService : ServiceBase {
        /// <summary>
        /// Describes one column of a table being filled from a SQL response. ReturnRow reads
        /// Datatype by position, so entry i must describe table column i.
        /// </summary>
        public class columnItemQ {
            public string sysname { get; set; }
            public string runame { get; set; }
            public string Datatype { get; set; }
        }
        static string serviceHost = "localhost:8080";
        static string login = "admin";
        static string passw = "resto#test";
        /// <summary>
        /// Next event revision to request; 0 means the request carries no from_rev. It is set from
        /// the first event list and moved one past the received revision on each non-empty poll.
        /// </summary>
        static int Revision = 0;
        /// <summary>
        /// Column descriptors of the table currently being filled. ReturnTerminal, ReturnWorkers
        /// and ReturnDiscount each replace it before parsing, and ReturnRow reads it, so the three
        /// must not interleave.
        /// </summary>
        public static List<columnItemQ> _listColumn = null;
        /// <summary>
        /// Position counter shared by the three SQL parsers. At 0 the next descendant element
        /// starts a row; other values count the cell elements of the current row that are being
        /// skipped.
        /// </summary>
        public static int stertrow = 0;
        /// <summary>
        /// A user id with its display name; GetWorkName uses these to turn event user ids into
        /// cashier names.
        /// </summary>
        public class userItem
        {
            public string name { get; set; }
            public string id { get; set; }
        }
        private Socket m_socClient;
        /// <summary>
        /// timeri gets the token and starts polling, timerLic rechecks the licence, timerT
        /// refreshes reference data, and timer polls events.
        /// </summary>
        private static System.Timers.Timer timeri;
        private static System.Timers.Timer timerLic;
        private static System.Timers.Timer timerT;
        private static System.Timers.Timer timer;
        /// <summary>
        /// Auth key returned by the auth endpoint, appended as key= to metadata and event requests,
        /// and renewed when an event poll returns nothing.
        /// </summary>
        private static string token;
        /// <summary>
        /// Event metadata; RegistrationEvent forwards only events whose type equals a type id or
        /// name listed here.
        /// </summary>
        private static groupsList GroupList;
        private static Logger logger;
        /// <summary>
        /// Shared scratch row that ReturnRow fills and returns; each call replaces it.
        /// </summary>
        private static DataRow row;
        /// <summary>
        /// Licence result. While false, PostServer sends nothing and only logs.
        /// </summary>
        private bool lic = true;
        /// <summary>
        /// Sets the service name, the event log target and which control events the service
        /// accepts.
        /// </summary>
        public WindowsService()
        {
            ServiceName = "iTrassir";            
            this.EventLog.Source = "Trassir Integration";
            this.EventLog.Log = "Application";
            // These Flags set whether or not to handle that specific
            // type of event. Set to true if you need it, false otherwise.
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.CanStop = true;
            // Registers the event log source only when it is not yet present; CreateEventSource
            // needs administrative rights.
            if (!System.Diagnostics.EventLog.SourceExists("iTrassir"))
            {
                System.Diagnostics.EventLog.CreateEventSource("iTrassir", "Application");
            }       
        }
        static void Main()
        {
            // Hands the service instance to the Service Control Manager; Run blocks until the
            // service stops.
            System.ServiceProcess.ServiceBase.Run(new WindowsService());
        }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        protected override void OnStart(string[] args)
        {

            // Startup makes network calls with long timeouts, so it runs on its own thread and
            // OnStart returns to the Service Control Manager at once.
            Thread oThread = new Thread(new ThreadStart(startApplication));
            oThread.Name = "main";
            oThread.Start();
        }
        protected override void OnStop()
        {
            logger.info("*** OnStop****");
            base.OnStop();
        }
        protected override void OnPause()
        {
            logger.info("*** OnPause****");
            base.OnPause();
        }
        protected override void OnContinue()
        {
            logger.info("*** OnContinue****");
            base.OnContinue();
        }
        /// <summary>
        /// Существует, чтобы вызвать метод, когда поступило системное уведомление о завершении работы.
        /// </summary>
        protected override void OnShutdown()
        {
            logger.info("*** Shutdown****");
            // Stops all four timers so that no poll or refresh starts while the machine shuts
            // down.
            kills();
            base.OnShutdown();
        }
        /// <summary>
        /// Every timer is created in startApplication, so this must run only after startup has
        /// completed.
        /// </summary>
        private void kills()
        {
            timerLic.Stop();
            timeri.Stop();
            timerT.Stop();
            timer.Stop();
        }
        /// <summary>
        /// Существует, чтобы вызвать метод, когда службе отправлена настраиваемая команда.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            base.OnCustomCommand(command);
        }
        /// <summary>
        /// Вызывается, когда состояние мощности системы меняется.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            return base.OnPowerEvent(powerStatus);
        }
        /// <summary>
        /// Существует, чтобы вызвать метод, когда получено событие изменения состояния сеанса.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            base.OnSessionChange(changeDescription);
        }
       
        /// <summary>
        /// Старт приложения
        /// </summary>
        private void startApplication()
        {
            // The logger must exist before any other step, because every later step, including
            // failures, logs through it.
            logger = Logger.getInstance();
            logger.initialize(true);

            logger.info("");
            logger.info("====================================");
            logger.info("*** Starting up Trassir Connector ****");
            logger.info("Current version  is: " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            logger.info("====================================");

            // The licence check runs first, so lic is set before any event could be posted.
            GetLicense();
            token = null;
            // Host settings must be loaded before InitData, because every request URL and
            // credential comes from serviceHost, login and passw.
            InitHost();
                        
            // Fills the terminal, user and discount lists once at start; timerT repeats this
            // later.
            InitData();

            // 180000 ms, so the licence is rechecked every 3 minutes.
            timerLic = new System.Timers.Timer();
            timerLic.Enabled = true;
            timerLic.Interval = 180000;
            timerLic.Elapsed += new ElapsedEventHandler(timerLic_Elapsed);
            timerLic.Start();

            // Every 3000 ms, timeri_Elapsed tries to get a token; it stops itself once the event
            // feed is set up.
            timeri = new System.Timers.Timer();
            timeri.Enabled = true;
            timeri.Interval = 3000;
            timeri.Elapsed += new ElapsedEventHandler(timeri_Elapsed);
            timeri.Start();

            // Setting Enabled starts the timer, and the Stop that follows leaves this 120000 ms
            // (2-minute) refresh idle until timeri_Elapsed starts it.
            timerT = new System.Timers.Timer();
            timerT.Enabled = true;
            timerT.Interval = 120000;
            timerT.Elapsed += new ElapsedEventHandler(timerT_Elapsed);
            timerT.Stop();

            // The 500 ms event poll is also left stopped until a token and metadata are in place.
            timer = new System.Timers.Timer();
            timer.Enabled = true;
            timer.Interval = 500;
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            timer.Stop();
        }
        private void timerLic_Elapsed(object sender, ElapsedEventArgs e)
        {
            GetLicense();
        }
        /// <summary>
        /// Stores the result in lic, which PostServer checks before each send; a failed check is
        /// logged on every run.
        /// </summary>
        private void GetLicense()
        {
            lic = GetLicenceFastFood(serviceHost);
            if (lic == false)
            {
                logger.error("************* Trassir Connector No Lisence *****************");
            }
        }       
        /// <summary>
        /// If the host settings file is missing or cannot be read, a file with default values is
        /// written and the in-memory defaults stay in use. Otherwise the file's host, login and
        /// password replace the defaults; on this path the file is read twice.
        /// </summary>
        private void InitHost()
        {
            if (LoadiikoHost() == null)
            {
                InsertXMLHost();
            }
            else
            {
                iikohost host = LoadiikoHost();
                serviceHost = host.serviceHost;
                login = host.login;
                passw = host.passw;                     
            }         
        }
        private void timerT_Elapsed(object sender, ElapsedEventArgs e)
        {
            InitData();
        }
        /// <summary>
        /// Refreshes reference data in a fixed order: terminals from the server, then users and
        /// discount types into the static lists, then the settings file into TerminalList. Server
        /// terminals whose id is not in the loaded list are appended to Settings.xml. They enter
        /// TerminalList on the next refresh, when the file is read again. Any exception is logged
        /// and ends the run.
        /// </summary>
        private void InitData()
        {
            try
            {
                    DataTable dt = ReturnTerminal(serviceHost, login, passw);
                    ReturnWorkers(serviceHost, login, passw);
                    ReturnDiscount(serviceHost, login, passw);
                    TerminalList = LoadTerminalSetting();
                    if (dt != null)
                    {
                        // No settings could be loaded, for example because Settings.xml does not
                        // exist yet, so every server terminal is written to the file.
                        if (TerminalList == null)
                        {
                            foreach (DataRow dr in dt.Rows)
                            {
                                InsertXMLSetting(dr);
                            }                            
                        }
                        else
                        {
                            foreach (DataRow dr in dt.Rows)
                            {
                                int st = 0;
                                foreach (terminal_item mi in TerminalList)
                                {
                                    // Exact, case-sensitive id match against the loaded list,
                                    // whereas LoadTerminalSetting matches ids ignoring case.
                                    if (mi.id == Convert.ToString(dr["id"])) { st = 1; }
                                }  
                                 // st stays 0 only when no stored terminal has this id, so only
                                 // unknown terminals are appended.
                                 if (st == 0) 
                                 {
                                     InsertXMLSetting(dr);
                                 }                                                     
                            }
                        }

                    }
               
            }
            catch (Exception ex)
            {
                logger.error("InitData - " + ex.Message);
            }
        }
        /// <summary>
        /// Appends one terminal to Settings.xml by reading the whole list, adding the entry and
        /// rewriting the file, so n new terminals cost n full read-write cycles. A missing file
        /// starts an empty list; other errors are logged and the terminal is not added.
        /// </summary>
        private void InsertXMLSetting(DataRow item)
        {
            // The file is located next to the service assembly rather than in the process working
            // directory.
            string path = Assembly.GetExecutingAssembly().Location;
            FileInfo info = new FileInfo(path);
            string location = info.DirectoryName + @"\" + "Settings.xml";
            try
            {
                List<terminal_item> list = new List<terminal_item>();
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(List<terminal_item>));
                    using (FileStream stream = File.OpenRead(location))
                    {
                        list = serializer.Deserialize(stream) as List<terminal_item>;
                    }
                }
                catch (FileNotFoundException)
                { }
                // The as cast can yield null, so the list is replaced with an empty one before the
                // entry is added.
                if (list == null) list = new List<terminal_item>();
                terminal_item ti = new terminal_item();
                ti.id = Convert.ToString(item["id"]);
                ti.name = Convert.ToString(item["name"]);
                ti.delete = Convert.ToString(item["delete"]);
                // A new terminal gets no TCP target: until TServer and TPort are edited in the
                // file, PostServer cannot parse them and the send throws. Setting fastfood to true
                // selects the path where addItemToOrder opens the receipt.
                ti.TServer = "";
                ti.TPort = "";
                ti.fastfood = true;
                
                list.Add(ti);
                XmlSerializer serializer1 = new XmlSerializer(typeof(List<terminal_item>));
                // File.Create truncates the file, so it ends up holding exactly the list just
                // serialized.
                using (FileStream stream = File.Create(location))
                {
                    serializer1.Serialize(stream, list);
                    stream.Close();

                }              
            }
            catch (Exception ex)
            {
                logger.error("InsertXMLSetting -" + ex.Message);
            }
        }
        /// <summary>
        /// Reads Settings.xml and merges it into TerminalList. On first load the file's list is
        /// taken as is. Later loads update the name, target and fastfood of entries whose id
        /// matches ignoring case, and add the rest, keeping the existing objects so their flag
        /// survives. Entries absent from the file stay. Returns TerminalList, or null after logging
        /// if the file cannot be read or parsed.
        /// </summary>
        private List<terminal_item> LoadTerminalSetting()
        {
            try
            {
                List<terminal_item> terminals;
                string path = Assembly.GetExecutingAssembly().Location;
                FileInfo info = new FileInfo(path);
                string location = info.DirectoryName + @"\" + "Settings.xml";
                XmlSerializer serializer = new XmlSerializer(typeof(List<terminal_item>));
                using (FileStream stream = File.OpenRead(location))
                {
                    terminals = serializer.Deserialize(stream) as List<terminal_item>;
                }
                if (TerminalList == null) { TerminalList = terminals; logger.info("*************** Init Terminal ************************* "); return TerminalList; }
                else
                {
                    foreach (terminal_item mi in terminals)
                    {
                        // Both ids are lowered before comparing, so every stored and loaded id
                        // must be non-null here.
                        terminal_item ua = TerminalList.Find(d => d.id.ToLower() == mi.id.ToLower());
                        if (ua != null)
                        {
                            ua.name = mi.name;
                            ua.TServer = mi.TServer;
                            ua.TPort = mi.TPort;
                            ua.fastfood = mi.fastfood;
                            logger.info("*************** Update Terminal ************************* ");
                        }
                        else
                        {
                            TerminalList.Add(mi);
                            logger.info("*************** Update Terminal ************************* ");
                        }
                    }
                    return TerminalList;
                }
            }
            catch (Exception ex)
            {
                logger.error(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Terminals with their TCP targets. RegistrationEvent reads it on the poll thread while
        /// InitData replaces or merges it on the refresh thread.
        /// </summary>
        List<terminal_item> TerminalList;
        /// <summary>
        /// UserList and DiscountList are rebuilt by ReturnWorkers and ReturnDiscount on each
        /// refresh and searched by GetWorkName and GetDiscName.
        /// </summary>
        static List<userItem> UserList;
        static List<discount_item> DiscountList;
        /// <summary>
        /// Bootstraps the event feed: gets a token, loads event metadata, reads the current event
        /// list to set Revision, then starts the event poll and the refresh timer. Any exception,
        /// including a null group list from a failed metadata request, restarts timeri for another
        /// attempt 3 seconds later.
        /// </summary>
        private void timeri_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                token = ReturnContent(serviceHost, login, passw);
                if (token != null)
                {                   
                    // timeri is stopped before the slower calls, so later ticks do not start a
                    // second setup while this one runs.
                    timeri.Stop();           
                    GroupList = ReturngroupsList();
                    logger.info("Load record Group = " + GroupList.group.Length);
                    // With no event groups neither polling timer starts, and timeri stays stopped.
                    if (GroupList.group.Length > 0)
                    {
                        eventsList EventList = ReturnEventList();
                        logger.info("InitEvent = " + EventList.@event.Count);
                        // Worked example: revision 41 with three events gives Revision 42, so the
                        // first poll asks for from_rev=42. With no events, Revision stays 41.
                        Revision = EventList.revision;
                        if (EventList.@event.Count > 0) Revision++;                        
                        timer.Start();
                        timerT.Start();
                    }
                }
                else 
                {
                    logger.error("*** No get token ****");
                }
                
            }
            catch (Exception) {
                logger.error("*** No server Connected ****");
                timeri.Start();
            }
        }
       
        /// <summary>
        /// Guards timer_Elapsed. System.Timers.Timer raises Elapsed on pool threads even while an
        /// earlier handler is still running, so a 500 ms tick that finds the lock taken returns at
        /// once instead of waiting.
        /// </summary>
        private static readonly object pollLock = new object();
        /// <summary>
        /// Fetches events starting at Revision, moves Revision past the batch and forwards each
        /// event in order. A null list means the request or parse failed, and a new token is
        /// requested for the next tick.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
                    if (!Monitor.TryEnter(pollLock)) { return; }
                    try
                    {
                        eventsList EventList = ReturnEventList();
                        if (EventList != null)
                        {
                            if (EventList.@event.Count > 0)
                            {
                                // Revision advances before the events are processed, so an event
                                // that fails in RegistrationEvent is logged and not fetched again.
                                Revision = EventList.revision;
                                Revision++;
                                foreach (@event item in EventList.@event)
                                {
                                    RegistrationEvent(item);                                   
                                }
                            }
                        }
                        else { 
                            token = ReturnContent(serviceHost, login, passw);
                        }
                    }
                    catch (Exception ex) {
                        
                        logger.error("timer_Elapsed error = " + ex.Message);
                    }
                    finally { Monitor.Exit(pollLock); }
        }
       
        /// <summary>
        /// Forwards one event for every metadata type whose id or name equals the event type, and
        /// for every terminal attribute that names a known terminal. The same event listed under
        /// two matching types is therefore sent twice. Errors inside one group are logged and the
        /// next group is still tried.
        /// </summary>
        private void RegistrationEvent(@event item)
        {
            try
            {
                foreach (Group gl in GroupList.group)
                {
                    try
                    {
                        foreach (type t in gl.type)                      
                        {
                            if (t.id == item.type || t.name == item.type)
                            {
                                foreach (eventAttribute att in item.attribute)
                                {
                                    if (att.name == "terminal" && TerminalList != null)
                                    {
                                        // Only the stored id is lowered, so an event's terminal
                                        // value matches only when it is already lower case.
                                        terminal_item terminal = TerminalList.Find(d => d.id.ToLower() == att.value);
                                        if (terminal != null)
                                        {
                                            SendEvent(terminal, t.name, item);
                                        }

                                    }
                                }
                            }
                        }
                    }
                    catch(Exception ex)
                    { logger.error("RegistrationEvent error = " + ex.Message); }                  
                }
            }
            catch (Exception ex)
            {
                logger.error("RegistrationEvent error = " + ex.Message);
            }
        }       
     /// <summary>
     /// Maps one event to zero, one or two transaction messages, chosen by item.type, and posts
     /// each one to the terminal's TCP target. Every branch collects attributes by name, with the
     /// last duplicate winning. It resolves the user id to a cashier name, stamps local date and
     /// time, serializes and sends. Unlisted types produce nothing. Branches with their own try log
     /// and swallow errors; the others let errors reach RegistrationEvent.
     /// </summary>
     private void SendEvent(terminal_item titem, string EventName, @event item)
        {
                if (item.type == "sessionOpened")
                { //pos_work_session_start положение начала работы в кассажира
                    string usr = null;
                    foreach (eventAttribute att in item.attribute)
                    {
                        if (att.name == "user") { usr = att.value; }                       
                    }
                     // Each message gets a fresh GUID as operation_id. In a custom format string,
                     // '/' is the culture's date separator, so a culture that uses '.' yields
                     // dots, and the Replace turns them back into slashes to keep MM/dd/yyyy.
                     transaction tran = new transaction()
                        {
                            event_type = "pos_work_session_start",
                            operation_id =System.Guid.NewGuid().ToString(),
                            cashier = GetWorkName(usr),
                            date = DateTime.Now.ToString("MM/dd/yyyy").Replace(".", "/"),
                            time = DateTime.Now.ToString("HH:mm:ss"),
                            name = "",
                            code = "",
                            quantity = "0",
                            price = "0",
                            weight = "0",
                            position = "0"
                        };
                    string xml = SerializeObject(tran);
                    PostServer(xml, titem);                    
                    logger.info("xml Event = " + xml);                    
                }
                if (item.type == "pinAuthorization")
                { //авторизация работника
                    string usr = null;
                    foreach (eventAttribute att in item.attribute)
                    {
                        if (att.name == "user") { usr = att.value; }
                    }
                    transaction tran = new transaction()
                    {
                        event_type = "pos_cashier_registration",
                        operation_id = System.Guid.NewGuid().ToString(),
                        cashier = GetWorkName(usr),
                        date = DateTime.Now.ToString("MM/dd/yyyy").Replace(".", "/"),
                        time = DateTime.Now.ToString("HH:mm:ss"),
                        name = "",
                        code = "",
                        quantity = "0",
                        price = "0",
                        weight = "0",
                        position = "0"
                    };
                    string xml = SerializeObject(tran);
                    PostServer(xml, titem);
                    logger.info("xml Event = " + xml);
                }
                if (item.type == "frontLogout")
                {
                    string usr = null;
                    foreach (eventAttribute att in item.attribute)
                    {
                        if (att.name == "user") { usr = att.value; }
                    }
                    transaction tran = new transaction()
                    {
                        event_type = "pos_exit_from_the_system",
                        operation_id = System.Guid.NewGuid().ToString(),
                        cashier = GetWorkName(usr),
                        date = DateTime.Now.ToString("MM/dd/yyyy").Replace(".", "/"),
                        time = DateTime.Now.ToString("HH:mm:ss"),
                        name = "",
                        code = "",
                        quantity = "0",
                        price = "0",
                        weight = "0",
                        position = "0"
                    };
                    string xml = SerializeObject(tran);
                    PostServer(xml, titem);
                    logger.info("xml Event = " + xml);
                }
                //відкриття чеку
                if (item.type == "orderOpened" && titem.fastfood == false) 
                {//новий чек фісклінінг                    
                    // Non-fastfood terminals open the receipt here, while fastfood terminals open
                    // it from addItemToOrder instead. orderNum arrives with a decimal tail, so
                    // "17.000000000" becomes name "17". A missing orderNum makes Replace throw,
                    // and the message is not sent.
                    try
                    {
                        string usr = null;
                        string orderId = null;
                        string orderNum = null;
                        foreach (eventAttribute att in item.attribute)
                        {
                            if (att.name == "user") { usr = att.value; }                          
                            if (att.name == "orderId") { orderId = att.value; }
                            if (att.name == "orderNum") { orderNum = att.value; }
                        }
                        transaction tran = new transaction()
                        {
                            event_type = "pos_new_receipt_sell",
                            operation_id = orderId,
                            cashier = GetWorkName(usr),
                            date = DateTime.Now.ToString("MM/dd/yyyy").Replace(".", "/"),
                            time = DateTime.Now.ToString("HH:mm:ss"),
                            name = orderNum.Replace(".000000000", ""),
                            code = "",
                            quantity = "0",
                            price = "0",
                            weight = "0",
                            position = "0"
                        };
                        string xml = SerializeObject(tran);
                        PostServer(xml, titem);
                        logger.info("xml Event = " + xml);
                    }
                    catch(Exception ex)
                    {
                        logger.error("pos_receipt_number error = " + ex.Message);
                    }
                }
                // Each added item becomes a position message. On fastfood terminals the first
                // qualifying item also opens the receipt.
                if (item.type == "addItemToOrder")
                {
                    try
                    {
                        string usr = null;
                        string orderId = null;
                        string orderNum = null;
                        string dishes = null;
                        string rowCount = null;
                        string orderSumAfterDiscount = null;
                        string sum = null;
                        foreach (eventAttribute att in item.attribute)
                        {
                            if (att.name == "user") { usr = att.value; }
                            if (att.name == "orderId") { orderId = att.value; }
                            // Strips the decimal tail from the order number, so "17.000000000"
                            // becomes "17".
                            if (att.name == "orderNum") { orderNum = att.value.Replace(".000000000", ""); }
                            if (att.name == "dishes") {
                                dishes = att.value;
                                if (dishes != "")
                                {
                                    // A dishes value such as "3 x Tea" gives rowCount "3", the
                                    // text before " x "; without " x " the line counts as one
                                    // unit. An empty dishes value leaves rowCount null.
                                    if (dishes.IndexOf(" x ") != -1)
                                    {
                                        rowCount = dishes.Remove(dishes.IndexOf(" x "));
                                    }
                                    else
                                    {
                                        rowCount = "1";
                                    }
                                }
                            }
                            // Amounts arrive with a dot. Swapping it for the current culture's
                            // separator lets Convert.ToDecimal, which parses with the current
                            // culture, read them: "90.00" becomes "90,00" under ru-RU and parses
                            // as 90.
                            if (att.name == "orderSumAfterDiscount") { orderSumAfterDiscount = att.value.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);}
                            if (att.name == "sum") { sum = att.value.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);}                            
                        }
                        // Fastfood terminals get no message from orderOpened, so the first added
                        // item whose sum string equals the order sum after discount opens the
                        // receipt. flag, stored on the shared terminal object, blocks a second
                        // opening until orderPrechequed clears it.
                        if (titem.fastfood == true && sum == orderSumAfterDiscount && !titem.flag)
                        {
                            transaction Ftran = new transaction()
                            {
                                event_type = "pos_new_receipt_sell",
                                operation_id = orderId,
                                cashier = GetWorkName(usr),
                                date = DateTime.Now.ToString("MM/dd/yyyy").Replace(".", "/"),
                                time = DateTime.Now.ToString("HH:mm:ss"),
                                name = orderNum,
                                code = "",
                                quantity = "0",
                                price = "0",
                                weight = "0",
                                position = "0"
                            };
                            string Fxml = SerializeObject(Ftran);
                            PostServer(Fxml, titem);
                            titem.flag = true;
                            logger.info("xml Event = " + Fxml);
                        }
                        // price is the unit price: sum "90.00" with rowCount "3" gives 30. A null
                        // rowCount converts to 0, so the division throws and no position is sent.
                        transaction tran = new transaction()
                        {
                            event_type = "pos_position_add",
                            operation_id =orderId,
                            cashier = GetWorkName(usr),
                            date = DateTime.Now.ToString("MM/dd/yyyy").Replace(".", "/"),
                            time = DateTime.Now.ToString("HH:mm:ss"),
                            name = dishes,
                            code = "",
                            quantity = rowCount,
                            price = Convert.ToString(Convert.ToDecimal(sum) / Convert.ToDecimal(rowCount)),
                            weight = "0",
                            position = "0"
                        };
                        string xml = SerializeObject(tran);
                        PostServer(xml, titem);
                        logger.info("xml Event = " + xml);
                    }
                    catch(Exception ex)
                    {
                        logger.error("pos_position_add error = " + ex.Message);
                    }
                }
                //удаление не распечатаных без сохранения чека
                if (item.type == "deletedNewItems" || item.type == "deletedPrintedItems")
                {
                    // Removal of new or printed items is sent as one removal message. rowCount may
                    // be fractional ("1.500" reads as 1.5), price is sum divided by it, and a zero
                    // or missing count throws and is logged.
                    try
                    {
                        string usr = null;
                        string orderId = null;
                        string orderNum = null;
                        string dishes = null;
                        string rowCount = null;
                        string sum = null;
                        foreach (eventAttribute att in item.attribute)
                        {
                            if (att.name == "user") { usr = att.value; }
                            if (att.name == "orderId") { orderId = att.value; }
                            if (att.name == "orderNum") { orderNum = att.value; }
                            if (att.name == "dishes") { dishes = att.value; }
                            if (att.name == "rowCount") { rowCount = att.value.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator); }
                            if (att.name == "sum") { sum = att.value.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator); }
                        }
                        transaction tran = new transaction()
                        {
                            event_type = "POSNG_POSITION_REMOVE",
                            operation_id = orderId,
                            cashier = GetWorkName(usr),
                            date = DateTime.Now.ToString("MM/dd/yyyy").Replace(".", "/"),
                            time = DateTime.Now.ToString("HH:mm:ss"),
                            name = dishes,
                            code = "",
                            quantity = Convert.ToString(Convert.ToDecimal(rowCount)),
                            price = Convert.ToString(Convert.ToDecimal(sum) / Convert.ToDecimal(rowCount)),
                            weight = "0",
                            position = "0"
                        };
                        string xml = SerializeObject(tran);
                        PostServer(xml, titem);
                        logger.info("xml Event = " + xml);
                    }
                    catch (Exception ex)
                    {
                        logger.error("pos_position_cancel error = " + ex.Message);
                    }
                }
                //дисконт всего чека      
                if (item.type == "orderDiscounted")
                {
                    // A whole-order discount is sent with the discount type's short name and the
                    // order total after discount as price; an unknown type id is sent as the id
                    // itself.
                    try
                    {
                        string usr = null;
                        string orderId = null;
                        string orderNum = null;
                        string discountTypeId = null;
                        string orderSumAfterDiscount = null;
                        foreach (eventAttribute att in item.attribute)
                        {
                            if (att.name == "user") { usr = att.value; }
                            if (att.name == "orderId") { orderId = att.value; }
                            if (att.name == "orderNum") { orderNum = att.value; }
                            if (att.name == "discountTypeId") { discountTypeId = att.value; }
                            if (att.name == "orderSumAfterDiscount") { orderSumAfterDiscount = att.value.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);}                            
                        }                      
                        transaction tran = new transaction()
                        {
                            event_type = "pos_applying_discount_for_receipt",
                            operation_id = orderId,
                            cashier = GetWorkName(usr),
                            date = DateTime.Now.ToString("MM/dd/yyyy").Replace(".", "/"),
                            time = DateTime.Now.ToString("HH:mm:ss"),
                            name = GetDiscName(discountTypeId),
                            code = "",
                            quantity = "0",
                            price = Convert.ToString(Convert.ToDecimal(orderSumAfterDiscount)),
                            weight = "0",
                            position = "0"
                        };
                        string xml = SerializeObject(tran);
                        PostServer(xml, titem);
                        logger.info("xml Event = " + xml);
                    }
                    catch (Exception ex)
                    {
                        logger.error("pos_applying_discount_for_receipt = " + ex.Message);
                    }
                }
                //закрытие чека
                if (item.type == "orderPrechequed")
                {
                    // The order total after discount becomes the final result. Clearing flag
                    // afterwards lets the next order on a fastfood terminal open a new receipt
                    // from addItemToOrder; flag is cleared only when the send succeeds.
                    try
                    {
                        string usr = null;
                        string orderId = null;
                        string orderNum = null;
                        string orderSumAfterDiscount = null;
                        foreach (eventAttribute att in item.attribute)
                        {
                            if (att.name == "user") { usr = att.value; }
                            if (att.name == "orderId") { orderId = att.value; }
                            if (att.name == "orderNum") { orderNum = att.value; }                            
                            if (att.name == "orderSumAfterDiscount") { orderSumAfterDiscount = att.value.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator); }
                        }                        
                        transaction tran = new transaction()
                        {
                            event_type = "pos_final_result",
                            operation_id = orderId,
                            cashier = GetWorkName(usr),
                            date = DateTime.Now.ToString("MM/dd/yyyy").Replace(".", "/"),
                            time = DateTime.Now.ToString("HH:mm:ss"),
                            name = "",
                            code = "",
                            quantity = "0",
                            price = Convert.ToString(Convert.ToDecimal(orderSumAfterDiscount)),
                            weight = "0",
                            position = "0"
                        };
                        string xml = SerializeObject(tran);
                        PostServer(xml, titem);
                        logger.info("xml Event = " + xml);
                        titem.flag = false;
                    }
                    catch (Exception ex)
                    {
                        logger.error("pos_position_add error = " + ex.Message);
                    }
                }
                //оплата
                if (item.type == "orderPaid")
                {
                    // One payment event can yield a card message and a cash message, card first;
                    // each is sent only when its amount is non-empty.
                    try
                    {
                        string usr = null;
                        string orderId = null;
                        string orderNum = null;
                        string paymentcash = null;
                        string paymentcard = null;
                        foreach (eventAttribute att in item.attribute)
                        {
                            if (att.name == "user") { usr = att.value; }
                            if (att.name == "orderId") { orderId = att.value; }
                            if (att.name == "orderNum") { orderNum = att.value; }
                            if (att.name == "sumCash") { 
                                  // A zero amount arrives as "0E-9", and the Replace turns it into
                                  // an empty string, so that payment type is skipped. For example,
                                  // sumCash "0E-9" with sumCard "250.00" sends only the card
                                  // message, for 250.
                                  paymentcash = att.value.Replace("0E-9", "");
                                    if (paymentcash != "")
                                    {
                                        paymentcash = paymentcash.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                    }
                                }
                            if (att.name == "sumCard") 
                            { 
                                paymentcard = att.value.Replace("0E-9", "");
                                if (paymentcard != "")
                                {
                                    paymentcard = paymentcard.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                }
                            }   
                        }
                        if (!string.IsNullOrEmpty(paymentcard)) {
                            // Card messages carry hundredths of a second in their time; the cash
                            // and change messages use whole seconds.
                            transaction tran = new transaction()
                            {
                                event_type = "pos_credit_card_payment",
                                operation_id = orderId,
                                cashier = GetWorkName(usr),
                                date = DateTime.Now.ToString("MM/dd/yyyy").Replace(".", "/"),
                                time = DateTime.Now.ToString("HH:mm:ss.ff"),
                                name = "",
                                code = "",
                                quantity = "0",
                                price = Convert.ToString(Convert.ToDecimal(paymentcard)),
                                weight = "0",
                                position = "0"
                            };
                            string xml = SerializeObject(tran);
                            PostServer(xml, titem);
                            logger.info("xml Event = " + xml);
                        }
                        if (!string.IsNullOrEmpty(paymentcash))
                        {
                            transaction tran = new transaction()
                            {
                                event_type = "pos_cash_payment",
                                operation_id = orderId,
                                cashier = GetWorkName(usr),
                                date = DateTime.Now.ToString("MM/dd/yyyy").Replace(".", "/"),
                                time = DateTime.Now.ToString("HH:mm:ss"),
                                name = "",
                                code = "",
                                quantity = "0",
                                price = Convert.ToString(Convert.ToDecimal(paymentcash)),
                                weight = "0",
                                position = "0"
                            };
                            string xml = SerializeObject(tran);
                            PostServer(xml, titem);
                            logger.info("xml Event = " + xml);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.error("pos_payment = " + ex.Message);
                    }
                }
                // orderPaid is handled a second time, for the change given. Both blocks run for
                // the same event, so a cash payment with change sends the payment first and then
                // the change.
                if (item.type == "orderPaid")
                {
                    try
                    {
                        string usr = null;
                        string orderId = null;
                        string orderNum = null;
                        string changeSum = null;
                        foreach (eventAttribute att in item.attribute)
                        {
                            if (att.name == "user") { usr = att.value; }
                            if (att.name == "orderId") { orderId = att.value; }
                            if (att.name == "orderNum") { orderNum = att.value; }
                            if (att.name == "changeSum")
                            {
                                // Unlike the payment amounts, the dot is replaced even when the
                                // value became empty, and an empty value stays empty and sends
                                // nothing.
                                changeSum = att.value.Replace("0E-9", "");
                                changeSum = changeSum.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                            }                            
                        }
                        if (!string.IsNullOrEmpty(changeSum)) {
                            transaction tran = new transaction()
                            {
                                event_type = "pos_cash_change",
                                operation_id = orderId,
                                cashier = GetWorkName(usr),
                                date = DateTime.Now.ToString("MM/dd/yyyy").Replace(".", "/"),
                                time = DateTime.Now.ToString("HH:mm:ss"),
                                name = "",
                                code = "",
                                quantity = "0",
                                price = Convert.ToString(Convert.ToDecimal(changeSum)),
                                weight = "0",
                                position = "0"
                            };
                            string xml = SerializeObject(tran);
                            PostServer(xml, titem);
                            logger.info("xml Event = " + xml);                            
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.error("pos_cash_change = " + ex.Message);
                    }
                }
                if (item.type == "orderReturned")
                {//новий чек фісклінінг                    
                    // A return opens a return receipt named by the event comment, with millisecond
                    // precision in its time.
                    try
                    {
                        string usr = null;
                        string orderId = null;
                        string orderNum = null;
                        string paymentcash = null;
                        string comment = null;
                        foreach (eventAttribute att in item.attribute)
                        {
                            if (att.name == "user") { usr = att.value; }
                            if (att.name == "orderId") { orderId = att.value; }
                            if (att.name == "orderNum") { orderNum = att.value; }
                            if (att.name == "comment") {comment = att.value;}                            
                        }
                        if (paymentcash != "") { 
                            transaction tran = new transaction()
                            {
                                event_type = "pos_new_receipt_return",
                                operation_id = orderId,
                                cashier = GetWorkName(usr),
                                date = DateTime.Now.ToString("MM/dd/yyyy").Replace(".", "/"),
                                time = DateTime.Now.ToString("HH:mm:ss.fff"),
                                name = comment,
                                code = "",
                                quantity = "0",
                                price = "0",
                                weight = "0",
                                position = "0"
                            };
                            string xml = SerializeObject(tran);
                            PostServer(xml, titem);
                            logger.info("xml Event = " + xml);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.error("pos_new_receipt_return = " + ex.Message);
                    }
                }
                //X-отчет
                if (item.type == "xReportPrinted")
                {
                    // The X report is sent with the session id as operation_id.
                    try
                    {
                        string usr = null;
                        string sessionId = null;
                        foreach (eventAttribute att in item.attribute)
                        {
                            if (att.name == "user") { usr = att.value; }
                            if (att.name == "session") { sessionId = att.value; }
                        }
                        transaction tran = new transaction()
                        {
                            event_type = "pos_x_report",
                            operation_id = sessionId,
                            cashier = GetWorkName(usr),
                            date = DateTime.Now.ToString("MM/dd/yyyy").Replace(".", "/"),
                            time = DateTime.Now.ToString("HH:mm:ss"),
                            name = "",
                            code = "",
                            quantity = "0",
                            price = "0",
                            weight = "0",
                            position = "0"
                        };
                        string xml = SerializeObject(tran);
                        PostServer(xml, titem);
                        logger.info("xml Event = " + xml);
                    }
                    catch (Exception ex)
                    {
                        logger.error("pos_x_report = " + ex.Message);
                    }
                }
                //Z-отчет
                if (item.type == "sessionClosed")
                {
                    // A closed session is sent as the Z report, again keyed by the session id.
                    try
                    {
                        string usr = null;
                        string sessionId = null;
                        foreach (eventAttribute att in item.attribute)
                        {
                            if (att.name == "user") { usr = att.value; }
                            if (att.name == "session") { sessionId = att.value; }
                        }
                        transaction tran = new transaction()
                        {
                            event_type = "pos_z_report",
                            operation_id = sessionId,
                            cashier = GetWorkName(usr),
                            date = DateTime.Now.ToString("MM/dd/yyyy").Replace(".", "/"),
                            time = DateTime.Now.ToString("HH:mm:ss"),
                            name = "",
                            code = "",
                            quantity = "0",
                            price = "0",
                            weight = "0",
                            position = "0"
                        };
                        string xml = SerializeObject(tran);
                        PostServer(xml, titem);
                        logger.info("xml Event = " + xml);
                    }
                    catch (Exception ex)
                    {
                        logger.error("pos_z_report = " + ex.Message);
                    }
                }
                // Ends a cashier's work session. name joins the comment and the cash sales with a
                // space, price is empty rather than "0", and position is left unset.
                if (item.type == "persSessionClosed")
                {
                    string usr = null;
                    string comment = null;
                    string salesCash= null;
                    foreach (eventAttribute att in item.attribute)
                    {
                        if (att.name == "user") { usr = att.value; }
                        if (att.name == "comment") { comment = att.value; }
                        if (att.name == "salesCash") { salesCash = att.value; }
                    }
                    transaction tran = new transaction()
                    {
                        event_type = "pos_work_session_end",
                        operation_id = System.Guid.NewGuid().ToString(),
                        cashier = GetWorkName(usr),
                        date = DateTime.Now.ToString("MM/dd/yyyy").Replace(".", "/"),
                        time = DateTime.Now.ToString("HH:mm:ss"),
                        name = comment + " "+ salesCash,
                        code = "",
                        quantity = "0",
                        price = "",
                        weight = "0"
                    };
                    string xml = SerializeObject(tran);
                    PostServer(xml, titem);
                    logger.info("xml Event = " + xml);                    
                }
        }
        /// <summary>
        /// Logs an event's type, mapped name and all attributes as one line, for tracing.
        /// </summary>
        private void ShowEventLog(@event item,string EventName)
        {

            string att_ev = "";
            foreach (eventAttribute att in item.attribute)
            {
                att_ev = att_ev + " name = " + att.name + " value = " + att.value + " ";
            }
            logger.info("Tick Event = " + item.type + " mane = " + EventName + " attribute = " + att_ev);
        }
        /// <summary>
        /// Sends one message per new TCP connection. TServer must be a literal IP address, because
        /// IPAddress.Parse does not resolve names, and TPort a base-10 port. It connects, sends the
        /// XML as ASCII bytes and closes. ASCII encoding turns characters outside ASCII into '?'.
        /// Parse and connection errors propagate to the calling branch.
        /// </summary>
        private void PostServer(string xml, terminal_item titem)
        {
            if (lic == true)
            {
                m_socClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                string ipadress = titem.TServer;
                string port = titem.TPort;
                int ports = Convert.ToInt32(port, 10);

                IPAddress ip = IPAddress.Parse(ipadress);
                IPEndPoint ipe = new IPEndPoint(ip, ports);
                m_socClient.Connect(ipe);
                byte[] byData = System.Text.Encoding.ASCII.GetBytes(xml);
                m_socClient.Send(byData);
                m_socClient.Close();
            }
            else 
            {
                logger.error("*** Trassir Connector No Lisence ****");
            }
        }       
        /// <summary>
        /// Serializes the transaction with XmlSerializer into memory, indented one space per level.
        /// The writer settings make the XML declaration name windows-1252. The bytes are returned
        /// as a string, or null after logging on failure.
        /// </summary>
        private string SerializeObject(transaction tran)
        {
            try
            {                
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(typeof(transaction));
                Encoding encoding = System.Text.Encoding.GetEncoding("windows-1252");
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.IndentChars = " ";
                settings.Encoding = encoding;
                settings.Indent = true;

                using (XmlWriter xw = XmlWriter.Create(memoryStream, settings))
                {
                    xs.Serialize(xw, tran);
                }

                return Encoding.UTF8.GetString(memoryStream.ToArray());
            }
            catch (Exception ex)
            {
                logger.error("SerializeObject error = " + ex.Message);
                return null;
            }
        }     
        /// <summary>
        /// Gets an auth token. The password is hashed by HashCode and sent lowercased in the query
        /// with the login, and the whole response body is returned as the token. The URL uses the
        /// static serviceHost. Returns null after logging on any failure, including a null hash.
        /// </summary>
        private static string ReturnContent(string ipport,string login, string passw)
        {
            try
            {
                string code = HashCode(passw);                              
                // получение токена
                string url = "http://" + serviceHost + "/resto/api/auth?login=" + login + "&pass=" + code.ToLower();
                WebRequest request = WebRequest.Create(url);
                // The timeout is in milliseconds: 1000000 ms is about 16.7 minutes per request.
                request.Timeout = 1000000;
                WebResponse response = request.GetResponse();
                Stream newStream = response.GetResponseStream();
                StreamReader sr = new StreamReader(newStream, Encoding.UTF8);
                string responseText = sr.ReadToEnd();
                response.Close();
                return responseText;
            }
            catch (Exception ex)
            {
                logger.error("ReturnContent error = " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Runs a SQL query through the server's maintenance endpoint for non-deleted terminals and
        /// returns a table of name, type, id and delete. Columns and _listColumn are declared in
        /// the SELECT's order, because ReturnRow copies cells by position. Returns null after
        /// logging on failure.
        /// </summary>
        private static DataTable ReturnTerminal(string ipport, string login, string passw)
        {
            try
            {
                _listColumn = new List<columnItemQ>();
                DataTable table = new DataTable();
                table.Columns.Add("name", typeof(string)); _listColumn.Add(new columnItemQ { Datatype = "string", runame = "name" });
                table.Columns.Add("type", typeof(string)); _listColumn.Add(new columnItemQ { Datatype = "string", runame = "type" });
                table.Columns.Add("id", typeof(string)); _listColumn.Add(new columnItemQ { Datatype = "string", runame = "id" });                
                table.Columns.Add("delete", typeof(string)); _listColumn.Add(new columnItemQ { Datatype = "string", runame = "delete" });
                
                // Each field is read from the entity's stored XML, and a field flagged with a null
                // attribute comes back as SQL NULL.
                string sql = "select (CASE WHEN CAST([xml] AS xml ).value('(/r/friendlyName/@null)[1]', 'varchar(1)') IS NULL THEN CAST([xml] AS xml ).value('(/r/friendlyName)[1]', 'nvarchar(255)') ELSE NULL END) AS name,type,id,  (CASE WHEN CAST([xml] AS xml ).value('(/r/deleted/@null)[1]', 'varchar(1)') IS NULL THEN CAST([xml] AS xml ).value('(/r/deleted)[1]', 'nvarchar(255)') ELSE NULL END) AS [deleted2] FROM  [entity] where type ='Terminal' and [deleted]=0 ";
                string url = "http://" + serviceHost + "/resto/service/maintance/sql.jsp?sql=" + sql;
                CultureInfo cultureInfo = new CultureInfo("ru-RU");
                // Sets the calling thread's culture to ru-RU. Later decimal parsing on this thread
                // uses it, which is why amounts swap their dot for the culture separator.
                System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
                WebRequest request = WebRequest.Create(url);
                request.Headers.Add("Accept-Language", cultureInfo.Name);
                request.Timeout = 1000000;
                string loginPassword = login + ":" + passw;

                var credentials = new CredentialCache();
                credentials.Add(
                  new Uri(url),
                  "Basic",
                  new NetworkCredential(login, passw)
                );
                request.Credentials = credentials;
                // Adds an explicit Basic header besides the credential cache; its Base64 is taken
                // over the UTF-16 bytes of login:password.
                request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(loginPassword)));
                WebResponse response = request.GetResponse();
                Stream newStream = response.GetResponseStream();
                StreamReader sr = new StreamReader(newStream, Encoding.UTF8);
                string responseText = sr.ReadToEnd();
                response.Close();
                XElement result = XElement.Parse(responseText);

                // Descendants lists every nested element in document order, so rows of four cells
                // yield five elements each. Tracing two rows: i=0 starts row one and stertrow
                // becomes 1; i=1..4 raise it to 5, which equals the column count plus 1 and resets
                // it to 0; i=5 starts row two. This holds only when cells have no child elements
                // and stertrow is 0 on entry.
                int col = result.Descendants().Count();
                for (int i = 0; i < col; i++)
                {
                    if (stertrow == 0)
                    {
                        XElement rowElement = result.Descendants().ElementAt(i);

                        table.Rows.Add(ReturnRow(table, rowElement));
                        stertrow++;
                    }
                    else
                    {
                        stertrow++;
                        if (stertrow == (_listColumn.Count + 1)) { stertrow = 0; };
                    }
                }
                return table;
            }
            catch (Exception ex)
            {
                logger.error("ReturnTerminal error = " + ex.Message);
                return null;              
            }
        }
        /// <summary>
        /// Uses the same query-and-parse routine for users. UserList keeps only rows whose delete
        /// text is exactly "false", so users with no deleted value are left out. UserList is
        /// replaced only after a successful parse; on failure the previous list stays.
        /// </summary>
        private static void ReturnWorkers(string ipport, string login, string passw)
        {
             try
            {
                _listColumn = new List<columnItemQ>();
                DataTable table = new DataTable();
                table.Columns.Add("name", typeof(string)); _listColumn.Add(new columnItemQ { Datatype = "string", runame = "name" });
                table.Columns.Add("type", typeof(string)); _listColumn.Add(new columnItemQ { Datatype = "string", runame = "type" });
                table.Columns.Add("id", typeof(string)); _listColumn.Add(new columnItemQ { Datatype = "string", runame = "id" });                
                table.Columns.Add("delete", typeof(string)); _listColumn.Add(new columnItemQ { Datatype = "string", runame = "delete" });
                string sql = "select (CASE WHEN CAST([xml] AS xml ).value('(/r/name/@null)[1]', 'varchar(1)') IS NULL THEN CAST([xml] AS xml ).value('(/r/name)[1]', 'nvarchar(255)') ELSE NULL END) AS name,type,id,  (CASE WHEN CAST([xml] AS xml ).value('(/r/deleted/@null)[1]', 'varchar(1)') IS NULL THEN CAST([xml] AS xml ).value('(/r/deleted)[1]', 'nvarchar(255)') ELSE NULL END) AS [deleted] FROM  [entity] where type ='User'";
                string url = "http://" + serviceHost + "/resto/service/maintance/sql.jsp?sql=" + sql;
                CultureInfo cultureInfo = new CultureInfo("ru-RU");
                System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
                WebRequest request = WebRequest.Create(url);
                request.Headers.Add("Accept-Language", cultureInfo.Name);
                request.Timeout = 1000000;
                string loginPassword = login + ":" + passw;

                var credentials = new CredentialCache();
                credentials.Add(
                  new Uri(url),
                  "Basic",
                  new NetworkCredential(login, passw)
                );
                request.Credentials = credentials;
                request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(loginPassword)));
                WebResponse response = request.GetResponse();
                Stream newStream = response.GetResponseStream();
                StreamReader sr = new StreamReader(newStream, Encoding.UTF8);
                string responseText = sr.ReadToEnd();
                response.Close();
                XElement result = XElement.Parse(responseText);

                int col = result.Descendants().Count();
                for (int i = 0; i < col; i++)
                {
                    if (stertrow == 0)
                    {
                        XElement rowElement = result.Descendants().ElementAt(i);

                        table.Rows.Add(ReturnRow(table, rowElement));
                        stertrow++;
                    }
                    else
                    {
                        stertrow++;
                        if (stertrow == (_listColumn.Count + 1)) { stertrow = 0; };
                    }
                }

                UserList = new List<userItem>();
                foreach (DataRow dr in table.Rows)
                {
                    if (Convert.ToString(dr["delete"]) == "false") { UserList.Add(new userItem { name = Convert.ToString(dr["name"]), id = Convert.ToString(dr["id"]) }); }
                }
            }
            catch (Exception ex)
            {
                logger.error("ReturnWorkers error = " + ex.Message);
            }
        }
        /// <summary>
        /// Uses the same routine for discount card types, building DiscountList from name, short
        /// name, percent and id. percent stays text, because every column here is typed string.
        /// </summary>
        private static void ReturnDiscount(string ipport, string login, string passw)
        {
            try
            {
                _listColumn = new List<columnItemQ>();
                DataTable table = new DataTable();
                table.Columns.Add("name", typeof(string)); _listColumn.Add(new columnItemQ { Datatype = "string", runame = "name" });
                table.Columns.Add("shname", typeof(string)); _listColumn.Add(new columnItemQ { Datatype = "string", runame = "shname" });
                table.Columns.Add("percents", typeof(string)); _listColumn.Add(new columnItemQ { Datatype = "string", runame = "percents" });
                table.Columns.Add("id", typeof(string)); _listColumn.Add(new columnItemQ { Datatype = "string", runame = "id" });
                string sql = "select (CASE WHEN CAST([xml] AS xml ).value('(/r/name/@null)[1]', 'varchar(1)') IS NULL THEN CAST([xml] AS xml ).value('(/r/name)[1]', 'nvarchar(255)') ELSE NULL END) AS name,(CASE WHEN CAST([xml] AS xml ).value('(/r/shortName/@null)[1]', 'varchar(1)') IS NULL THEN CAST([xml] AS xml ).value('(/r/shortName)[1]', 'nvarchar(255)') ELSE NULL END) AS shname,(CASE WHEN CAST([xml] AS xml ).value('(/r/percent/@null)[1]', 'varchar(1)') IS NULL THEN CAST([xml] AS xml ).value('(/r/percent)[1]', 'nvarchar(255)') ELSE NULL END) AS percents,id FROM  [entity] where type ='DiscountCardType'";
                string url = "http://" + serviceHost + "/resto/service/maintance/sql.jsp?sql=" + sql;
                CultureInfo cultureInfo = new CultureInfo("ru-RU");
                System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
                WebRequest request = WebRequest.Create(url);
                request.Headers.Add("Accept-Language", cultureInfo.Name);
                request.Timeout = 1000000;
                string loginPassword = login + ":" + passw;

                var credentials = new CredentialCache();
                credentials.Add(
                  new Uri(url),
                  "Basic",
                  new NetworkCredential(login, passw)
                );
                request.Credentials = credentials;
                request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(loginPassword)));
                WebResponse response = request.GetResponse();
                Stream newStream = response.GetResponseStream();
                StreamReader sr = new StreamReader(newStream, Encoding.UTF8);
                string responseText = sr.ReadToEnd();
                response.Close();
                XElement result = XElement.Parse(responseText);

                int col = result.Descendants().Count();
                for (int i = 0; i < col; i++)
                {
                    if (stertrow == 0)
                    {
                        XElement rowElement = result.Descendants().ElementAt(i);

                        table.Rows.Add(ReturnRow(table, rowElement));
                        stertrow++;
                    }
                    else
                    {
                        stertrow++;
                        if (stertrow == (_listColumn.Count + 1)) { stertrow = 0; };
                    }
                }

                DiscountList = new List<discount_item>();
                foreach (DataRow dr in table.Rows)
                {
                    DiscountList.Add(new discount_item { name = Convert.ToString(dr["name"]), shname = Convert.ToString(dr["shname"]), percent = Convert.ToString(dr["percents"]), id = Convert.ToString(dr["id"]) }); 
                }
            }
            catch (Exception ex)
            {
                logger.error("ReturnWorkers error = " + ex.Message);
            }
        }
        /// <summary>
        /// Looks up the user by id, ignoring case; an unknown id is returned unchanged as the name.
        /// </summary>
        private static string GetWorkName(string id)
        {
           userItem user = UserList.Find(d => d.id.ToLower() == id.ToLower());
            return user == null ? id : user.name;
        }
        /// <summary>
        /// Looks up the discount type by id, ignoring case, and returns its short name; an unknown
        /// id is returned unchanged.
        /// </summary>
        private static string GetDiscName(string id)
        {
            discount_item discount = DiscountList.Find(d => d.id.ToLower() == id.ToLower());
            return discount == null ? id : discount.shname;
        }
        /// <summary>
        /// Builds a row from the first table.Columns.Count descendant elements of rowElement,
        /// converting each by the Datatype at the same index in _listColumn. Empty strings stay
        /// empty. Decimals accept a dot or a percent sign, so "15.5%" gives 15.5 under ru-RU, and a
        /// bad decimal becomes 0. Any other failure returns null, which makes the caller's Rows.Add
        /// throw into its own catch.
        /// </summary>
        private static DataRow ReturnRow(DataTable table, XElement rowElement)
        {
            try
            {
                row = table.NewRow();
                CultureInfo cultureInfo = new CultureInfo("ru-RU");
                System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
                string decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    string Datatype = _listColumn[i].Datatype;
                    XElement cell = rowElement.Descendants().ElementAt(i);
                    if (Datatype == "string")
                    {
                        if (cell.Value == null || cell.Value == "")
                        {
                            row[i] = "";
                        }
                        else { row[i] = cell.Value; }
                    }
                    if (Datatype == "DateTime") { row[i] = Convert.ToDateTime(cell.Value); }
                    if (Datatype == "decimal")
                    {
                        try
                        {
                            if (cell.Value == null || cell.Value == "" || cell.Value == " ") { row[i] = 0; }
                            else
                            {
                                string text = cell.Value;
                                text = text.Replace(".", decimalSeparator);
                                int pos = text.IndexOf("%");
                                if (pos == 0 || pos > 0) { text = text.Replace("%", ""); }
                                row[i] = Convert.ToDecimal(text);
                            }
                        }
                        catch (Exception) { row[i] = 0; }
                    }
                    if (Datatype == "int")
                    {
                        if (cell.Value == null || cell.Value == "") { row[i] = 0; }
                        else
                        {
                            string text = cell.Value;
                            int pos = text.IndexOf("%");
                            if (pos == 0 || pos > 0) { text = text.Replace("%", ""); }
                            row[i] = Convert.ToInt32(text);
                        }
                     }
                }
                return row;
            }
            catch (Exception) { return null;}
        }
        /// <summary>
        /// Returns the SHA-1 of the ASCII bytes of str as 40 uppercase hex characters, after
        /// removing the '-' that BitConverter puts between bytes.
        /// </summary>
        public static string HashCode(string str)
        {
            try
            {

                ASCIIEncoding asciiEncoding = new ASCIIEncoding();
                byte[] byteSourceText = asciiEncoding.GetBytes(str);
                SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
                return BitConverter.ToString(sha1.ComputeHash(byteSourceText)).Replace("-", "");
            }
            catch (Exception ex)
            {
                logger.error("HashCode error = " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Wraps GetList for the static host; GetList already logs and returns null on errors.
        /// </summary>
        public static groupsList ReturngroupsList()
        {
            try
            {
                return GetList(serviceHost);
            }
            catch (WebException ex)
            {
                logger.error("ReturngroupsList error = " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Downloads event metadata with the current token and deserializes it into groupsList;
        /// returns null after logging on any failure.
        /// </summary>
        private static groupsList GetList(string ipport)
        {

            try
            {
                string url = "http://" + ipport + "/resto/api/events/metadata/?key=" + token;
                WebRequest request = WebRequest.Create(url);
                request.Timeout = 1000000;
                WebResponse response = request.GetResponse();
                Stream newStream = response.GetResponseStream();
                StreamReader sr = new StreamReader(newStream, Encoding.UTF8);
                string responseText = sr.ReadToEnd();
                response.Close();
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(groupsList));
                TextReader textReader = new StringReader(responseText);
                return (groupsList)xmlSerializer.Deserialize(textReader);
            }
            catch (Exception ex)
            {
                logger.error("GetList error = " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// With Revision at 0 the server's current list is requested; otherwise only events from
        /// Revision onward. Returns null after logging on failure, which timer_Elapsed takes as the
        /// cue to renew the token.
        /// </summary>
        public static eventsList ReturnEventList()
        {
            try
            {
                string url="";
                if (Revision == 0)
                {
                    url = "http://" + serviceHost + "/resto/api/events/?key=" + token;
                }
                else
                {
                    url = "http://" + serviceHost + "/resto/api/events/?key=" + token + "&from_rev=" + Revision;
                }
                WebRequest request = WebRequest.Create(url);
                request.Timeout = 1000000;
                WebResponse response = request.GetResponse();
                Stream newStream = response.GetResponseStream();
                StreamReader sr = new StreamReader(newStream, Encoding.UTF8);
                string responseText = sr.ReadToEnd();
                response.Close();
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(eventsList));
                TextReader textReader = new StringReader(responseText);
                return (eventsList)xmlSerializer.Deserialize(textReader);

            }
            catch (Exception ex)
            {
                logger.error("ReturnEventList() error = " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Asks the licence endpoint up to twice, and any body other than "0" counts as licensed,
        /// so "0" twice gives false. An exception from either request gives false at once.
        /// </summary>
        public static bool GetLicenceFastFood(string ipport)
        {
            try
            {
                string  responseText = GetContext(ipport);
                if (responseText != "0") { return true; }
                responseText = GetContext(ipport);
                if (responseText != "0") { return true; }
                return false;
            }
            catch (Exception ex)
            {
                logger.error(ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Reads the licence endpoint body as plain text; errors propagate to GetLicenceFastFood.
        /// </summary>
        private static string GetContext(string ipport)
        {
            string url = "http://" + ipport + "/resto/api/licence/info?moduleId=0028006707";
            WebRequest request = WebRequest.Create(url);
            request.Timeout = 1000000;
            WebResponse response = request.GetResponse();
            Stream newStream = response.GetResponseStream();
            StreamReader sr = new StreamReader(newStream, Encoding.UTF8);
            string responseText = sr.ReadToEnd();
            response.Close();
            return responseText;
        }
        /// <summary>
        /// Writes the host settings file with a fixed default host, login and password. Values read
        /// from an existing file are overwritten by these defaults before the write.
        /// </summary>
        private void InsertXMLHost()
        {
            string path = Assembly.GetExecutingAssembly().Location;
            FileInfo info = new FileInfo(path);
            string location = info.DirectoryName + @"\" + "iikoHost.xml";
            try
            {
                iikohost host = new iikohost();
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(iikohost));
                    using (FileStream stream = File.OpenRead(location))
                    {
                        host = serializer.Deserialize(stream) as iikohost;
                    }
                }
                catch (Exception)
                { }
                if (host == null) host = new iikohost();
                host.serviceHost = "127.0.0.1:8080";
                host.login = "admin";
                host.passw = "resto#test";
                  XmlSerializer serializer1 = new XmlSerializer(typeof(iikohost));
                  using (FileStream stream = File.Create(location))
                  {
                      serializer1.Serialize(stream, host);
                      stream.Close();
                   }               
                    
            }
            catch (Exception ex)
            {
                logger.error("InsertXMLSetting -" + ex.Message);
            }
        }
        /// <summary>
        /// Reads the host settings file beside the assembly. Any failure, including a missing file,
        /// returns null, which InitHost takes as the cue to write defaults.
        /// </summary>
        private iikohost LoadiikoHost()
        {
            try
            {
                iikohost host;
                string path = Assembly.GetExecutingAssembly().Location;
                FileInfo info = new FileInfo(path);
                string location = info.DirectoryName + @"\" + "iikoHost.xml";
                
                    XmlSerializer serializer = new XmlSerializer(typeof(iikohost));
                    using (FileStream stream = File.OpenRead(location))
                    {
                        host = serializer.Deserialize(stream) as iikohost;
                    }
                
                return host;
            }
            catch (Exception)
            {
                return null;
            }
            
        }

    }
}
