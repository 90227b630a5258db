/*
 * Excel RTD server that relays quote subscriptions to a local WebSocket service and pushes the
 * returned values into cells. ConnectData and DisconnectData, called by Excel, record topics and
 * queue add or remove commands. A 60 ms dispatcher timer walks a connection state machine, batches
 * and sends those commands, and calls UpdateNotify. Socket callbacks on other threads log in,
 * parse quotes into updateQueue and set state flags, and RefreshData drains that queue into a
 * topic/value array. When the socket closes, a reconnect timer rotates through the configured
 * ports, and after the next passphrase acceptance every stored subscription is sent again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using WebSocket4Net;
using Excel = Microsoft.Office.Interop.Excel;
using System.Reflection;

namespace GalriRa
{
    /// <summary>
    /// COM server Excel loads for =RTD("bradavia",,...). The topics are either "STATE" or exactly a
    /// symbol and a field.
    /// </summary>
    [ComVisible(true), Guid("B856EB46-BCA3-4A44-9DC9-8995C37680CB"), ProgId("bradavia")]
    public class RTDServer : IRtdServer
    {
        #region member

        /// <summary>
        /// Version string sent as the last field of the login message in websocket_Opened.
        /// </summary>
        readonly string RTDVERSION = "1.0.0.0";

        /// <summary>
        /// Sent in the login message; isPassphrasePassed becomes true only when the service answers
        /// with HV2_CMD_PASSPHRASE_OK.
        /// </summary>
        readonly string PASSPHRASE = "BRADAVIA.RTDSERVER";
        /// <summary>
        /// Gates quote traffic: queued subscriptions are sent and incoming quotes applied only
        /// while true, and STATE topics show "Connected" only while it is true and a socket exists.
        /// </summary>
        bool isPassphrasePassed = false;

        protected readonly LogWriter logger = LogWriter.getInstance();
        protected AutoResetEvent m_OpenedEvent = new AutoResetEvent(false);

        /// <summary>
        /// Keyed by the upper-cased symbol. _topicToCode is the reverse lookup. STATE topics live
        /// only in _cmdTopic and never enter the other two. _requestedCodes is also read on the socket
        /// and dispatcher threads, so every use of it locks it.
        /// </summary>
        private readonly Dictionary<string, CodeFieldStruct> _requestedCodes = new Dictionary<string, CodeFieldStruct>();
        /// <summary>
        /// Topic ID to upper-cased symbol, used by DisconnectData to find the CodeFieldStruct and
        /// by RefreshData to blank all quote topics on a clear-data command.
        /// </summary>
        private readonly Dictionary<int, string> _topicToCode = new Dictionary<int, string>();
        /// <summary>
        /// STATE topics only, mapping topic ID to the upper-cased function name.
        /// </summary>
        private readonly Dictionary<int, string> _cmdTopic = new Dictionary<int, string>();
        IRTDUpdateEvent callbackObject;
        WebSocket websocket = null;

        /// <summary>
        /// Subscription commands "-1,1,0,&lt;command&gt;,SYMBOL,field", where the fourth field is
        /// COMMAND_ADD_BOTH or COMMAND_REMOVE. ConnectData, DisconnectData and AfterReconnect
        /// produce them, and the dispatcher sends them in merged batches once logged in.
        /// </summary>
        private ConcurrentQueue<string> wsQuoteQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Raw messages sent one by one in the READY state, before the passphrase check and
        /// regardless of it.
        /// </summary>
        private ConcurrentQueue<string> wsCmdQueue = new ConcurrentQueue<string>();

        private Timer dispatcher;

        /// <summary>
        /// 0 when no dispatcher tick is running and 1 while one is; Interlocked.CompareExchange
        /// makes a tick that starts during a slow one return at once.
        /// </summary>
        private int isRunningDispatcher = 0;

        /// <summary>
        /// Written by the dispatcher and by the socket callbacks on their threads, and read by the
        /// dispatcher on each tick.
        /// </summary>
        private RTDState state = RTDState.WAIT_INIT;

        private Timer reconnectTimer;

        /// <summary>
        /// getTimestamp value when Open was called, used for the 60-second connect timeout.
        /// </summary>
        private double startTimestamp = 0;

        /// <summary>
        /// Set on every ConnectData call; the READY branch holds back sending while ConnectData
        /// calls keep arriving.
        /// </summary>
        private double connectDataTimestamp = 0;

        /// <summary>
        /// Asks the next dispatcher tick to call UpdateNotify even when updateQueue is empty, for
        /// example after a state change that alters STATE topics.
        /// </summary>
        private bool needUpdate = false;
        /// <summary>
        /// Set by HV2_CMD_CLEARDATA; the next RefreshData reports every quote topic as
        /// ExcelErrorValue instead of draining updateQueue.
        /// </summary>
        private bool clearAlldata = false;

        /// <summary>
        /// Topic/value pairs from doQuoteResponse, drained by RefreshData; a topic updated several
        /// times between drains reports only its last value.
        /// </summary>
        private ConcurrentQueue<KeyValuePair<int, object>> updateQueue = new ConcurrentQueue<KeyValuePair<int, object>>();

        private List<string> socketPorts = new List<string>();
        private List<string> failedPort = new List<string>();
        /// <summary>
        /// -1 before the first getPort call, then the index of the port in use.
        /// </summary>
        private int currentPortIdx = -1;
        /// <summary>
        /// Milliseconds between reconnect attempts; loadProperty replaces it with
        /// RTDChangePortInterval.
        /// </summary>
        private int changePortInterval = 2000;

        /// <summary>
        /// False until the first login reaches READY; later logins count as reconnects and resend
        /// all subscriptions.
        /// </summary>
        private bool connectedOnce = false;

        #endregion

        #region private function

        /// <summary>
        /// Milliseconds since 1970-01-01 of local time less eight hours; callers here only subtract
        /// two results, so the offset cancels out.
        /// </summary>
        private double getTimestamp()
        {
            return (DateTime.Now.AddHours(-8) - new DateTime(1970,1,1,0,0,0)).TotalMilliseconds;
        }

        #endregion

        #region IRtdServer member

        /// <summary>
        /// Called by Excel for each new topic. Strings holds the RTD arguments after the server
        /// name; the first is trimmed and upper-cased, so "state" and " State " both become the
        /// STATE topic.
        /// </summary>
        public object ConnectData(int TopicID, ref Array Strings, ref bool GetNewValues)
        {
            connectDataTimestamp = getTimestamp();
            if (Strings.Length < 1)
            {
                return ExcelErrorUtil.ToComError(ExcelError.ExcelErrorValue);
            }
            string function = Strings.GetValue(0).ToString().Trim().ToUpper();
            if (function.Equals("STATE", StringComparison.OrdinalIgnoreCase))
            {
                _cmdTopic[TopicID] = function;
                logger.Log("ConnectData topic: " + TopicID + " STATE?");

                if (websocket != null && isPassphrasePassed)
                {
                    return "Connected";
                }
                else
                {
                    return "Disconnected";
                }
            }
            else
            {
                logger.Log("ConnectData topic: " + TopicID + " " + function);
                // Quote topics need exactly a symbol and a field, e.g. ("abc", "Last") becomes
                // symbol "ABC" and field "last"; any other count returns the ExcelErrorValue
                // error.
                if (Strings.Length != 2)
                {
                    return ExcelErrorUtil.ToComError(ExcelError.ExcelErrorValue);
                }
                string fields = Strings.GetValue(1).ToString().ToLower();
                if (fields.Equals("") || function.Equals(""))
                {
                    return ExcelErrorUtil.ToComError(ExcelError.ExcelErrorValue);
                }
                // Locked because doQuoteResponse and AfterReconnect read _requestedCodes on other
                // threads; a second topic for the same field only raises that field's count.
                lock (_requestedCodes)
                {
                    if (!this._requestedCodes.ContainsKey(function))
                    {
                        this._requestedCodes[function] = new CodeFieldStruct();
                    }

                    _requestedCodes[function].addFields(TopicID, fields);
                }

                this._topicToCode[TopicID] = function;
                GetNewValues = true;
                // One add command per topic, e.g. "-1,1,0,2,ABC,last"; analysisCommandQueues later
                // merges these, and sending waits for the READY branch and the passphrase.
                wsQuoteQueue.Enqueue("-1,1,0,2," + function + "," + fields);
                logger.Log("ConnectData topic: " + function + " [" + fields + "]");

                // The cell shows ExcelErrorValue until a quote for this topic reaches it through
                // updateQueue and RefreshData.
                return ExcelErrorUtil.ToComError(ExcelError.ExcelErrorValue);
            }
        }

        /// <summary>
        /// Called by Excel when a topic is no longer used. STATE topics are just forgotten; for a
        /// quote topic the field's count drops, and a remove command is queued only when no other
        /// topic still uses that symbol and field.
        /// </summary>
        public void DisconnectData(int TopicID)
        {
            logger.Log("DisconnectData topic: " + TopicID);
            
            string code = "";

            if (this._topicToCode.ContainsKey(TopicID)) code = this._topicToCode[TopicID];

            if (this._cmdTopic.ContainsKey(TopicID))
            {
                this._cmdTopic.Remove(TopicID);
                return;
            }

            if (!code.Equals(""))
            {
                lock (_requestedCodes) if (this._requestedCodes.ContainsKey(code))
                {
                    CodeFieldStruct codeToField = this._requestedCodes[code];
                    
                    // Returns "" while other topics of this symbol still request the field, so no
                    // remove is sent for it.
                    string field = this._requestedCodes[code].RemoveField(TopicID);
                    // The symbol's entry goes with its last topic, so quotes for it are no longer
                    // routed.
                    if (codeToField.GetTopicCount() == 0)
                    {
                        this._requestedCodes.Remove(code);
                    }
                    
                    if (code!=null && !code.Equals(""))
                    {
                        if(!field.Equals("")){
                            wsQuoteQueue.Enqueue("-1,1,0,3," + code + "," + field);
                        }
                        logger.Log("DisconnectData topic: " + code + " [" + field + "]");    
                    }
                }

                this._topicToCode.Remove(TopicID);
            }
        }

        /// <summary>
        /// Excel polls this; returning 1 tells Excel the server is alive, whatever the socket
        /// state.
        /// </summary>
        public int Heartbeat()
        {
            logger.Log("Heartbeat");
            return 1;
        }

        /// <summary>
        /// Called by Excel after UpdateNotify. Returns a 2 x N array, with topic IDs in row 0 and
        /// values in row 1, and sets TopicCount to N. STATE topics are included on every call with
        /// the current connection text.
        /// </summary>
        public Array RefreshData(ref int TopicCount)
        {
            Dictionary<int, object> topicValues = new Dictionary<int, object>();
            int i = 0;
            foreach (KeyValuePair<int, string> cmdTopic in _cmdTopic)
            {
                if (cmdTopic.Value.Equals("STATE", StringComparison.OrdinalIgnoreCase))
                {
                    if (websocket != null && isPassphrasePassed)
                    {
                        topicValues[cmdTopic.Key] = "Connected";
                    }
                    else
                    {
                        topicValues[cmdTopic.Key] = "Disconnected";
                    }
                }
            }
            // On a clear-data command every quote topic gets ExcelErrorValue and updateQueue is
            // left untouched, so its queued values appear on the following refresh.
            if (clearAlldata)
            {
                //clear all data
                foreach (KeyValuePair<int, string> pair in _topicToCode)
                {
                    topicValues[pair.Key] = ExcelErrorUtil.ToComError(ExcelError.ExcelErrorValue);
                }
                clearAlldata = false;
            }
            else
            {
                KeyValuePair<int,object> pair;
                // Later pairs for the same topic overwrite earlier ones: queued (5, 10.0) then (5,
                // 10.5) yield one entry, topic 5 with 10.5.
                while(updateQueue.TryDequeue(out pair)){
                    topicValues[pair.Key] = pair.Value;
                }
            }

            object[,] results = new object[2, topicValues.Count];
            foreach (KeyValuePair<int, object> item in topicValues)
            {
                results[0, i] = item.Key;
                results[1, i] = item.Value;
                i++;
            }
            TopicCount = topicValues.Count;
            logger.Log("RefreshData count: " + TopicCount);
            return results;
        }
        #endregion

        #region command queue handling
        /// <summary>
        /// Picks the next port, replaces any previous socket with a new unopened one on localhost,
        /// wires the four handlers and sets WAIT_INIT so the next dispatcher tick calls Open.
        /// </summary>
        public void createWebsocket()
        {
            string port = getPort();

            if (websocket != null) websocket.Dispose();

            websocket = new WebSocket("ws://localhost:" + port);

            websocket.Opened += new EventHandler(websocket_Opened);
            websocket.Error += new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(websocket_Error);
            websocket.Closed += new EventHandler(websocket_Closed);
            websocket.MessageReceived += new EventHandler<MessageReceivedEventArgs>(websocket_MessageReceived);
            state = RTDState.WAIT_INIT;
            logger.Log("Create web socket client ws://127.0.0.1:" + port);   
        }

        /// <summary>
        /// Called by Excel when the server loads. loadProperty must run before createWebsocket
        /// because getPort reads socketPorts. Returns 1 for success.
        /// </summary>
        public int ServerStart(IRTDUpdateEvent CallbackObject)
        {
            this.callbackObject = CallbackObject;
            loadProperty();
            createWebsocket();
            logger.Log("Start dispatcher");

            // The first tick fires at once and then every 60 ms on thread-pool threads.
            dispatcher = new Timer((c) =>{
                if (Interlocked.CompareExchange(ref isRunningDispatcher, 1, 0) == 0)
                {
                    //preprocess at first

                    if (needUpdate || updateQueue.Count > 0)
                    {
                        // UpdateNotify makes Excel call RefreshData later; it runs before the
                        // state handling, so pending values go out even when the state branch does
                        // nothing.
                        notifyExcelUpdate();
                        needUpdate = false;
                    }

                    if (state.Equals(RTDState.WAIT_INIT))
                    {
                        // Moves to WS_CONNECTING before Open so later ticks do not call Open again
                        // while the connection is pending.
                        state = RTDState.WS_CONNECTING;
                        startTimestamp = getTimestamp();
                        logger.Log("Try open socket");
                        websocket.Open();

                    }
                    else if (state.Equals(RTDState.WS_CONNECTING))
                    {
                        double timestamp = getTimestamp();
                        // If there is still no login 60 seconds after Open, the dispatcher stops
                        // waiting; a new attempt then depends on websocket_Closed starting the
                        // reconnect timer.
                        if (((timestamp - startTimestamp) / 1000) > 60.0)
                        {
                            state = RTDState.TERMINATED;
                            
                            logger.Log("TIME OUT -- TERMINATED");
                        }
                    }
                    else if (state.Equals(RTDState.WS_CONNECTED))
                    {
                        // doHV2CmdResponse sets WS_CONNECTED when the passphrase is accepted;
                        // every login after the first re-queues all stored subscriptions.
                        if (connectedOnce)
                        {
                            AfterReconnect();
                        }

                        state = RTDState.READY;
                        connectedOnce = true;
                        logger.Log("READY TO PASS DATA");
                    }
                    else if (state.Equals(RTDState.READY))
                    {
                        double timestamp = getTimestamp();
                        bool click = false;
                        // Sends nothing while the last ConnectData call is fewer than 60
                        // getTimestamp units (milliseconds) old, so a burst of new topics collects
                        // in the queue and goes out as one merged batch.
                        if (((timestamp - connectDataTimestamp)) < 60.0)
                        {
                            click = true;
                        }

                        if(!click){
                            try
                            {
                                if (wsCmdQueue.Count > 0)
                                {
                                    for (int i = 0; i < wsCmdQueue.Count; i++)
                                    {
                                        string sendString = "";
                                        if (wsCmdQueue.TryDequeue(out sendString)) websocket.Send(sendString);
                                    }
                                }

                                if (isPassphrasePassed)
                                {
                                    //quote commandqueues - dispatch new quote
                                    if (wsQuoteQueue.Count > 0)
                                    {
                                        List<string> queues = new List<string>();
                                        // count is read once, so commands queued while this loop
                                        // runs wait for the next tick.
                                        for (int i = 0, count = wsQuoteQueue.Count; i < count; i++)
                                        {
                                            string sendString = "";
                                            if (wsQuoteQueue.TryDequeue(out sendString))
                                                if (sendString != null && sendString != "")
                                                {
                                                    logger.Log("Send message: " + sendString);
                                                    queues.Add(sendString);
                                                }
                                        }
                                    
                                        //dispatch the queues 
                                        List<string> q = analysisCommandQueues(queues);
                                    
                                        // Each merged command is sent only while the socket
                                        // reports Open.
                                        foreach(string s in q){
                                            logger.Log("Send message: " + s);
                                            if (websocket != null && websocket.State == WebSocketState.Open)
                                            {
                                                try
                                                {
                                                    websocket.Send(s);
                                                }
                                                catch (NullReferenceException e)
                                                {
                                                    //ignore
                                                }
                                            }
                                        }
                                        // Requests an UpdateNotify on the next tick.
                                        needUpdate = true;
                                    }
                                }
                            }
                            catch (InvalidOperationException e) {
                                //ignore, thrown exception when connection is lost
                            }                            
                        }                                            
                    }
                    else if (state.Equals(RTDState.EXCEL_UPDATE))
                    {
                        notifyExcelUpdate();
                        state = RTDState.READY;
                        logger.Log("READY");
                    }
                    else if (state.Equals(RTDState.WS_TIMETOUT))
                    {
                        logger.Log("Open WebSocket timeout...");
                        logger.Log("TIMEOUT");
                    }
                    else if (state.Equals(RTDState.TERMINATED))
                    {
                        
                    }
                    // Releases the guard so the next tick can run.
                    isRunningDispatcher = 0;
                }
            }, null , TimeSpan.Zero,TimeSpan.FromMilliseconds(60));

            return 1;
        }

        /// <summary>
        /// Merges a batch of subscription commands. Quote adds and removes are grouped by symbol
        /// with fields joined by "|". Other messages come first in their original order, then one
        /// add per symbol, then one remove per symbol. Example: adds ABC/last and ABC/bid plus a
        /// remove XYZ/ask give "-1,1,0,2,ABC,last|bid" followed by "-1,1,0,3,XYZ,ask".
        /// </summary>
        private List<string> analysisCommandQueues(List<string> list)
        {

            List<string> returnList = new List<string>();

            Dictionary<string, List<string>> addcodelist = new Dictionary<string, List<string>>();
            Dictionary<string, List<string>> removecodelist = new Dictionary<string, List<string>>();

            foreach (string cmd in list)
            {
                // Expected layout: [1] request ID, [3] command, [4] symbol, [5] field.
                string[] argu = cmd.Split(new[] { "," }, StringSplitOptions.None);
                if (argu[1].Equals(Sender.REQID_QUOTE) && argu[3].Equals(Sender.COMMAND_ADD_BOTH))
                {
                    if (!addcodelist.ContainsKey(argu[4]))
                    {
                        //code not found
                        addcodelist.Add(argu[4], new List<string>());
                    }
                    addcodelist[argu[4]].Add(argu[5]);
                    // A remove of the same field earlier in the batch is dropped, so the field
                    // stays subscribed although adds go out first.
                    if (removecodelist.ContainsKey(argu[4])) removecodelist[argu[4]].Remove(argu[5]);
                }
                else if (argu[1].Equals(Sender.REQID_QUOTE) && argu[3].Equals(Sender.COMMAND_REMOVE))
                {

                    if (!removecodelist.ContainsKey(argu[4]))
                    {
                        //code not found
                        removecodelist.Add(argu[4], new List<string>());
                    }
                    removecodelist[argu[4]].Add(argu[5]);
                }
                else
                {
                    returnList.Add(cmd);
                }
            }

            foreach (string c in addcodelist.Keys)
            {
                string result = string.Join("|", addcodelist[c]);
                if (result.Length > 0)
                {
                    string addcmd = "-1,1,0,2," + c + "," + result;
                    returnList.Add(addcmd);
                }
            }

            // A remove whose fields were all cancelled by later adds in the batch joins to "" and
            // is not sent.
            foreach (string c in removecodelist.Keys)
            {
                string result = string.Join("|", removecodelist[c]);
                if (result.Length > 0)
                {
                    string removecmd = "-1,1,0,3," + c + "," + result;
                    returnList.Add(removecmd);
                }
            }
            return returnList;
        }
        #endregion

        #region API 3.0

        /// <summary>
        /// Called by Excel when the last RTD formula goes. Stops the dispatcher and reconnect
        /// timer, disposes the socket, and forgets all quote topics and queued values.
        /// </summary>
        public void ServerTerminate()
        {
            if (dispatcher != null)
            {
               dispatcher.Dispose();
            }
            if (websocket != null)
            {                
                websocket.Dispose();                
            }
            if (reconnectTimer != null) reconnectTimer.Dispose();
            lock (_requestedCodes) _requestedCodes.Clear();
            _topicToCode.Clear();

            //clear queue
            KeyValuePair<int, object> item;
            while (updateQueue.TryDequeue(out item))
            {
            
            }

            logger.Log("RTD Server terminated");
        }


        /// <summary>
        /// COM errors from Excel's callback are logged through Error, which writes even with
        /// logging disabled.
        /// </summary>
        private void notifyExcelUpdate()
        {
            if (callbackObject != null)
            {
                try
                {
                    callbackObject.UpdateNotify();
                }
                catch (COMException e)
                {
                    logger.Error(e.StackTrace);
                }
            }
        }

        #endregion

        #region websocket functions

        /// <summary>
        /// Runs once a connection is made. Cancels the reconnect timer so no further sockets are
        /// created, then logs in with "-1,20,0,0,&lt;passphrase&gt;,&lt;user
        /// name&gt;,&lt;RTDVERSION&gt;"; doHV2CmdResponse handles the reply.
        /// </summary>
        void websocket_Opened(object sender, EventArgs e)
        {
            if (reconnectTimer != null)
            {
                reconnectTimer.Dispose();
                reconnectTimer = null;
            }
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string username = Environment.UserName;
            websocket.Send("-1," + Sender.REQID_RTD_CMD_MESSAGE + ","+Sender.RTD_CMD_LOGIN+"," + "0" + "," + PASSPHRASE +","+username+","+RTDVERSION);
            logger.Log("WebSocket opened succesfully : " + socketPorts[currentPortIdx]);
            needUpdate = true;
        }

        /// <summary>
        /// Queues one add per stored symbol carrying all its distinct fields, e.g. ABC with last
        /// and bid gives "-1,1,0,2,ABC,last|bid". The dispatcher runs this on the tick that moves
        /// from WS_CONNECTED to READY.
        /// </summary>
        void AfterReconnect()
        {
            logger.Log("After Reconnect -> resend all requests");
            lock (_requestedCodes) foreach (KeyValuePair<string, CodeFieldStruct> pair in _requestedCodes)
            {
                CodeFieldStruct codeTofield = pair.Value;
                string[] fields = codeTofield.GetAllRequestedField();
                string fieldStr = string.Join("|", fields);
                wsQuoteQueue.Enqueue("-1,1,0,2," + pair.Key + "," + fieldStr);
                needUpdate = true;
            }
        }

        /// <summary>
        /// In a quote message, lines[1] lists the field keys and each later line is one row of
        /// comma-separated values in the same column order; the column whose key is "1" gives the
        /// symbol. Example: keys "1,last,bid" and row "ABC,10.5,n/a" give 10.5 as a double for
        /// ABC's "last" topics and the string "n/a" for its "bid" topics.
        /// </summary>
        void doQuoteResponse(string[] lines)
        {
            string[] fieldKeys = lines[1].Split(new[] { "," }, StringSplitOptions.None);
            for (int i = 2; i < lines.Length; i++)
            {
                string[] dataLine = lines[i].Split(new[] { "," }, StringSplitOptions.None);
                string symbol = null;
                for (int k = 0; k < fieldKeys.Length; k++)
                {
                    if (fieldKeys[k].Equals("1"))
                    {
                        symbol = dataLine[k];
                        break;
                    }
                }

                // Symbols are matched exactly against the upper-cased keys ConnectData stored, and
                // fields exactly against the lower-cased field names; rows for unknown symbols are
                // ignored.
                lock (_requestedCodes) if (symbol != null && _requestedCodes.ContainsKey(symbol))
                {
                    CodeFieldStruct codeTofield = _requestedCodes[symbol];
                    int[] topics = codeTofield.GetAllTopics();

                    foreach (int topic in topics)
                    {
                        string field = codeTofield.GetField(topic);
                        if (field != null)
                        {
                            for (int j = 0; j < fieldKeys.Length; j++)
                            {
                                // Columns beyond a short row's length are skipped.
                                if (dataLine.Length > j && fieldKeys.Length > j)
                                {
                                    string key = fieldKeys[j];
                                    string value = dataLine[j];
                                    if (key != null && value != null && !key.Equals("1") && field.Equals(key))
                                    {
                                        double d;
                                        // Numeric text goes to Excel as a double, anything else as
                                        // the raw string.
                                        if (double.TryParse(value, out d))
                                        {
                                            updateQueue.Enqueue(new KeyValuePair<int, object>(topic, d));
                                        }
                                        else
                                        {
                                            updateQueue.Enqueue(new KeyValuePair<int, object>(topic, value));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// lines[1] is a comma-separated list of command codes handled in order; codes without a
        /// case here, such as HV2_CMD_RELOADDATA, have no effect.
        /// </summary>
        void doHV2CmdResponse(string[] lines)
        {
            string[] cmds = lines[1].Split(new[] { "," }, StringSplitOptions.None);
            foreach (string argu in cmds)
            {
                switch (argu)
                {
                    case Sender.HV2_CMD_PASSPHRASE_OK:
                        {
                            // RTD connection / Disconnect webservice -> change to ready state
                            state = RTDState.WS_CONNECTED;
                            isPassphrasePassed = true;
                            break;
                        }
                    case Sender.HV2_CMD_PASSPHRASE_STOP:
                        {
                            isPassphrasePassed = false;
                            break;
                        }
                    case Sender.HV2_CMD_PUSHORDERINFO:
                        {
                            break;
                        }
                    case Sender.HV2_CMD_CLEARDATA:
                        {
                            // Takes effect in the next RefreshData.
                            clearAlldata = true;
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Runs on the socket's thread. A message needs at least two "\n"-separated lines, and the
        /// second comma-separated field of the first line picks the handler. Quote data is ignored
        /// until the passphrase is accepted.
        /// </summary>
        void websocket_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            if (e.Message.Length > 0)
            {
                string[] lines = e.Message.Split(new[] { "\n" }, StringSplitOptions.None);
                if (lines.Length > 1)
                {
                    string[] headerStruct = lines[0].Split(new[] { "," }, StringSplitOptions.None);
                    switch (headerStruct[1])
                    {
                        case Sender.REQID_HV2_CMD_MESSAGE:
                            {
                                doHV2CmdResponse(lines);
                                break;
                            }
                        case Sender.REQID_QUOTE:
                            {
                                if (isPassphrasePassed) doQuoteResponse(lines);
                                break;
                            }
                    }
                }
                // Any non-empty message, handled or not, asks for an UpdateNotify so that STATE
                // topics and new values are refreshed.
                needUpdate = true;
            }
            logger.Log("WebSocket message: " + e.Message);
        }

        /// <summary>
        /// Marks the connection lost and starts, once, a timer that creates a socket on the next
        /// port every changePortInterval ms; the dispatcher then opens it from WAIT_INIT, and
        /// websocket_Opened stops the timer.
        /// </summary>
        void websocket_Closed(object sender, EventArgs e)
        {
            state = RTDState.TERMINATED;
            isPassphrasePassed = false;
            needUpdate = true;
            
            logger.Log("WebSocket closed: " + e.ToString());
            if (reconnectTimer == null)
            {
                reconnectTimer = new Timer((c) =>
                {
                    createWebsocket();
                },null,changePortInterval,changePortInterval);
            }
        }

        /// <summary>
        /// Marks the connection lost but starts no reconnect timer; websocket_Closed does that.
        /// </summary>
        void websocket_Error(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
        {
            state = RTDState.TERMINATED;
            isPassphrasePassed = false;
            needUpdate = true;
            logger.Error("WebSocket error: " + e.ToString());
        }




        #endregion

        #region Private function & enum state
        /// <summary>
        /// Round-robin over socketPorts: with three ports the index goes 0, 1, 2, 0 and so on,
        /// starting at 0 on the first call.
        /// </summary>
        private string getPort()
        {
            if (currentPortIdx == -1)
            {
                currentPortIdx = 0;
            }
            else
            {
                currentPortIdx++;
                if (currentPortIdx == socketPorts.Count) currentPortIdx = 0;
            }
            return socketPorts[currentPortIdx];
        }

        /// <summary>
        /// RTDPorts must arrive as List&lt;string&gt;, and RTDChangePortInterval and RTDLogEnabled
        /// as strings that int.Parse and bool.Parse accept; otherwise the casts or the parsing
        /// throw.
        /// </summary>
        private void loadProperty()
        {
            logger.Info("Try Load configs");
            Dictionary<String, Object> configs = ConfigManager.getInstance().readConfig();
            socketPorts = (List<string>)configs["RTDPorts"];
            changePortInterval = int.Parse((string)configs["RTDChangePortInterval"]);
            logger.setLogEnabled(bool.Parse((string) configs["RTDLogEnabled"]));
            logger.Info("Finish Load configs");
        }

        /// <summary>
        /// Dispatcher states; each one is handled by the matching branch of the timer callback in
        /// ServerStart.
        /// </summary>
        private enum RTDState
        {
            WAIT_INIT = 0x00,
            WS_CONNECTED = 0x01,
            WS_CONNECTING = 0x02,
            TERMINATED = 0x03,
            WS_TIMETOUT = 0x04,
            READY = 0x05,
            EXCEL_UPDATE = 0x06
        }
        #endregion
    }
}
