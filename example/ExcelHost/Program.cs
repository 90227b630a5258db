// Does Excel's part for the "bradavia" RTD server where there is no Excel: creates the server from its ProgId,
// hands ServerStart an UpdateNotify callback and makes the calls read from standard input.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using GalriRa;

namespace ExcelHost
{
    class Program
    {
        static Type type;
        static object server;

        /// <summary>
        /// Excel makes its calls from one thread, so they never overlap, the refresh after UpdateNotify included.
        /// </summary>
        static object Call(string name, params object[] args)
        {
            lock (server) return type.GetMethod(name).Invoke(server, args);
        }

        /// <summary>
        /// An error value is shown as the name of the ExcelError that it stands for.
        /// </summary>
        static string Show(object value)
        {
            ErrorWrapper error = value as ErrorWrapper;
            if (error == null) return Convert.ToString(value);
            return Enum.GetValues(typeof(ExcelError)).Cast<ExcelError>().First(e => ((ErrorWrapper)ExcelErrorUtil.ToComError(e)).ErrorCode == error.ErrorCode).ToString();
        }

        static void Refresh()
        {
            object[] args = { 0 };
            Array results = (Array)Call("RefreshData", args);
            for (int i = 0; i < (int)args[0]; i++) Console.WriteLine("topic " + results.GetValue(0, i) + " = " + Show(results.GetValue(1, i)));
        }

        static void Main()
        {
            type = Assembly.Load("GalriRa").GetTypes().First(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == "bradavia");
            server = Activator.CreateInstance(type);
            Type callback = type.GetMethod("ServerStart").GetParameters()[0].ParameterType;
            Call("ServerStart", new UpdateEvent(callback).GetTransparentProxy());

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 1 && words[0] == "connect")
                {
                    object[] args = { int.Parse(words[1]), words.Skip(2).ToArray(), false };
                    Console.WriteLine("topic " + words[1] + " = " + Show(Call("ConnectData", args)));
                }
                else if (words.Length > 1 && words[0] == "disconnect")
                {
                    Call("DisconnectData", int.Parse(words[1]));
                }
                else if (words.Length > 0 && words[0] == "heartbeat")
                {
                    Console.WriteLine("heartbeat " + Call("Heartbeat"));
                }
            }
            Call("ServerTerminate");
        }

        /// <summary>
        /// The IRTDUpdateEvent handed to ServerStart: its only method, UpdateNotify, refreshes at once.
        /// </summary>
        class UpdateEvent : RealProxy
        {
            public UpdateEvent(Type type) : base(type)
            {
            }

            public override IMessage Invoke(IMessage message)
            {
                Refresh();
                return new ReturnMessage(null, null, 0, null, (IMethodCallMessage)message);
            }
        }
    }
}
