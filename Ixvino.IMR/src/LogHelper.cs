/*
 * Writes log messages through NLog and to the console, loading the NLog configuration lazily on
 * the first call.
 */
using System;
using System.Net;
using System.Net.Sockets;
using NLog;

namespace Ixvino.IMR
{
    public class LogHelper
    {
        /// <summary>
        /// True until InitLogFactory has run once; after that the configuration file is never read
        /// again.
        /// </summary>
        static bool NLoginit = true;
        static Logger Log = LogManager.GetCurrentClassLogger();

        public static string processname;

        public static IPEndPoint loghost;

        static UdpClient logclient;

        private static void SendWithPipe(string msg, Exception ex)
        {
            if (loghost == null)
                return;
            try
            {
                if (logclient == null)
                    logclient = new UdpClient();
                var bytes = System.Text.Encoding.UTF8.GetBytes(" " + processname + " " + msg + (ex == null ? "" : " " + ex) + Environment.NewLine);
                logclient.Send(bytes, bytes.Length, loghost);
            }
            catch (Exception)
            {
            }
        }

        public static void Info(string msg, params object[] args)
        {
            InitLogFactory();
            // msg is a format string only when args are given; without args it is taken as it is.
            msg = Format(msg, args);
            Log.Info(msg);

            Console.WriteLine(msg);
            SendWithPipe(msg, null);
        }
        public static void Debug(string msg, params object[] args)
        {
            InitLogFactory();
            msg = Format(msg, args);
            Log.Debug(msg);

            // Console output happens only when NLog has Debug enabled, the same setting that
            // filters the NLog call itself.
            if (Log.IsDebugEnabled)
            {
                Console.WriteLine(msg);
                SendWithPipe(msg, null);
            }
        }
        public static void Error(Exception ex, string msg)
        {
            InitLogFactory();
            Log.Error(ex, msg);
           
            Console.WriteLine(ex);
            SendWithPipe(msg, ex);
        }

        public static void Error(Exception ex)
        {
            InitLogFactory();
            // The exception's message doubles as the log message.
            Log.Error(ex, ex.Message);

            Console.WriteLine(ex);
            SendWithPipe("", ex);
        }

        public static void Error(string msg , params object[] args)
        {
            InitLogFactory();
            msg = Format(msg, args);
            Log.Error(msg);

            Console.WriteLine(msg);
            SendWithPipe(msg, null);
        }

        public static void Error(Exception ex, string msg, params object[] args)
        {
            Error(ex, Format(msg, args));    
        }

        private static string Format(string msg, object[] args)
        {
            if (args == null || args.Length == 0)
                return msg;
            // Without a placeholder the arguments are context text (Error(ex.Message, "...")): appended.
            return msg.Contains("{0") ? string.Format(msg, args) : msg + " " + string.Join(" ", args);
        }


        private static void InitLogFactory()
        {
            if(NLoginit)
            {
                var configFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NLog.xml");
                // Without NLog.xml in the base directory, NLog keeps its default configuration,
                // and the flag still flips so the check isn't repeated.
                if(System.IO.File.Exists(configFile))
                {
                    LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration(configFile);
                }

                NLoginit = false;
            }
        }
    }
}
