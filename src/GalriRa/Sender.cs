/*
 * Protocol codes for the comma-separated WebSocket messages. The second field of a message is a
 * request ID: REQID_QUOTE for quote subscriptions and data, REQID_RTD_CMD_MESSAGE for the login
 * sent out, and REQID_HV2_CMD_MESSAGE for commands from the service, whose codes are the HV2_CMD_
 * values.
 */
using System.Collections.Concurrent;
using Microsoft.Office.Interop.Excel;
using WebSocket4Net;

namespace GalriRa
{
    class Sender
    {
        public const string REQID_QUOTE = "1";
        public const string REQID_RTD_CMD_MESSAGE = "20";
        public const string RTD_CMD_LOGIN = "0";
        public const string RTD_CMD_REFRESHDATA = "1";
        public const string RTD_CMD_SERVERTERMINATE = "2";
        public const string RTD_CMD_WSOPEN = "3";
        public const string REQID_HV2_CMD_MESSAGE = "21";
        public const string HV2_CMD_PASSPHRASE_OK = "0";
        public const string HV2_CMD_PUSHORDERINFO = "1";
        public const string HV2_CMD_CLEARDATA = "2";
        public const string HV2_CMD_RELOADDATA = "3";
        public const string HV2_CMD_PASSPHRASE_STOP = "4";           
        /// <summary>
        /// COMMAND_ values go in the fourth field of quote messages; RTDServer sends
        /// COMMAND_ADD_BOTH and COMMAND_REMOVE.
        /// </summary>
        public const string COMMAND_ADD_BROADCAST = "0";
        public const string COMMAND_ADD_SNAPSHOT = "1";
        public const string COMMAND_ADD_BOTH = "2";
        public const string COMMAND_REMOVE = "3";
    }
}
