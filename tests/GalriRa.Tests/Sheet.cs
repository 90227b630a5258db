using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GalriRa;

namespace GalriRa.Tests
{
    /// <summary>
    /// Calls RTDServer as a spreadsheet does and keeps the last value of each topic.
    /// </summary>
    class Sheet : IDisposable
    {
        public static readonly string ConfigPath = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(typeof(RTDServer).Assembly.Location)), "systemCfg.properties");

        public readonly RTDServer Server = new RTDServer();
        readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void Start(int port, bool logEnabled = false)
        {
            File.WriteAllText(ConfigPath, "RTDPorts=" + port + "\nRTDChangePortInterval=100\nRTDLogEnabled=" + logEnabled + "\n");
            // IRTDUpdateEvent is an embedded interop type that another assembly can't name.
            typeof(RTDServer).GetMethod("ServerStart").Invoke(Server, new object[] { null });
        }

        public object Connect(int topic, params string[] args)
        {
            Array strings = args;
            bool getNewValues = false;
            return values[topic] = Server.ConnectData(topic, ref strings, ref getNewValues);
        }

        public object Value(int topic)
        {
            object value;
            return values.TryGetValue(topic, out value) ? value : null;
        }

        /// <summary>
        /// Refreshes until done() holds, for at most ten seconds.
        /// </summary>
        public bool Until(Func<bool> done)
        {
            for (DateTime end = DateTime.Now.AddSeconds(10); DateTime.Now < end; Thread.Sleep(50))
            {
                int count = 0;
                Array results = Server.RefreshData(ref count);
                for (int i = 0; i < count; i++) values[(int)results.GetValue(0, i)] = results.GetValue(1, i);
                if (done()) return true;
            }
            return false;
        }

        public void Dispose()
        {
            Server.ServerTerminate();
        }
    }
}
