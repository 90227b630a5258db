// A stand-in for the trading platform's local quote server, which is not on this machine. It speaks only
// what GalriRa's RTDServer writes and reads: the login, quote subscribe and remove, quote messages and the
// HV2 commands CLEARDATA and PASSPHRASE_STOP. Like a plain sign-in stand-in, it answers every login OK.
using System;
using System.Collections.Generic;
using System.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Stubs
{
    public class QuoteServer
    {
        readonly WebSocketServer server;
        // symbol -> field -> value, as set by Feed; every field below is guarded by a lock on quotes.
        readonly Dictionary<string, Dictionary<string, string>> quotes = new Dictionary<string, Dictionary<string, string>>();
        readonly List<Session> sessions = new List<Session>();
        readonly List<string> received = new List<string>();

        public QuoteServer(int port)
        {
            server = new WebSocketServer("ws://localhost:" + port);
            server.AddWebSocketService("/", () => new Session(this));
        }

        public void Start() { server.Start(); }

        public void Stop() { server.Stop(); }

        /// <summary>
        /// The commands received from every connection, in order.
        /// </summary>
        public string[] Received
        {
            get { lock (quotes) return received.ToArray(); }
        }

        /// <summary>
        /// "SYMBOL field=value ..." sets those values and pushes them to the connections subscribed to them;
        /// "clear" sends HV2 command 2 (CLEARDATA) and "stop" 4 (PASSPHRASE_STOP) to every connection.
        /// </summary>
        public void Feed(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            lock (quotes)
            {
                if (words[0] == "clear" || words[0] == "stop")
                {
                    foreach (Session session in sessions) session.Push("-1,21\n" + (words[0] == "clear" ? "2" : "4"));
                    return;
                }
                string symbol = words[0];
                if (!quotes.ContainsKey(symbol)) quotes[symbol] = new Dictionary<string, string>();
                List<string> changed = new List<string>();
                foreach (string word in words.Skip(1))
                {
                    int equals = word.IndexOf('=');
                    if (equals < 1) continue;
                    quotes[symbol][word.Substring(0, equals)] = word.Substring(equals + 1);
                    changed.Add(word.Substring(0, equals));
                }
                foreach (Session session in sessions)
                {
                    HashSet<string> fields;
                    if (session.Fields.TryGetValue(symbol, out fields)) session.Push(Quote(symbol, changed.Where(fields.Contains)));
                }
            }
        }

        void Handle(Session session, string command)
        {
            Console.WriteLine("received " + command);
            string[] parts = command.Split(',');
            lock (quotes)
            {
                received.Add(command);
                // "-1,20,0,0,passphrase,user,version" is the login: answered with request id 21, HV2 command 0,
                // passphrase OK.
                if (parts.Length > 2 && parts[1] == "20" && parts[2] == "0")
                {
                    session.Push("-1,21\n0");
                }
                // "-1,1,0,2,SYMBOL,f1|f2" subscribes the fields and gets a snapshot; "-1,1,0,3,..." removes them.
                else if (parts.Length > 5 && parts[1] == "1")
                {
                    string[] fields = parts[5].Split('|');
                    HashSet<string> subscribed;
                    if (!session.Fields.TryGetValue(parts[4], out subscribed)) session.Fields[parts[4]] = subscribed = new HashSet<string>();
                    if (parts[3] == "2")
                    {
                        subscribed.UnionWith(fields);
                        session.Push(Quote(parts[4], fields));
                    }
                    else if (parts[3] == "3")
                    {
                        subscribed.ExceptWith(fields);
                    }
                }
            }
        }

        /// <summary>
        /// "-1,1", then the field keys with "1" for the symbol's column, then the symbol's row; null where the
        /// server holds none of the fields.
        /// </summary>
        string Quote(string symbol, IEnumerable<string> fields)
        {
            Dictionary<string, string> values;
            if (!quotes.TryGetValue(symbol, out values)) return null;
            List<string> held = fields.Where(values.ContainsKey).ToList();
            if (held.Count == 0) return null;
            return "-1,1\n1," + string.Join(",", held) + "\n" + symbol + "," + string.Join(",", held.Select(f => values[f]));
        }

        class Session : WebSocketBehavior
        {
            readonly QuoteServer owner;
            public readonly Dictionary<string, HashSet<string>> Fields = new Dictionary<string, HashSet<string>>();

            public Session(QuoteServer owner) { this.owner = owner; }

            public void Push(string message)
            {
                if (message != null) Send(message);
            }

            protected override void OnOpen()
            {
                lock (owner.quotes) owner.sessions.Add(this);
            }

            protected override void OnClose(CloseEventArgs e)
            {
                lock (owner.quotes) owner.sessions.Remove(this);
                Console.WriteLine("connection closed");
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                owner.Handle(this, e.Data);
            }
        }
    }
}
