/*
 * Runs the application's web host. Start stores the database file path and its folder in static
 * fields. It then builds a Kestrel host on the given port, for localhost and also for the address
 * in appsettings.webHostIP when config.json sets one. Exceptions from building or running the host
 * are logged, not rethrown. Because Run blocks, Start returns only after the host stops.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

using Ixvino.IMR.Helper;
using System.Collections.Generic;
using System.Linq;

namespace Ixvino.IMR.Manage
{
    public class Server
    {

        /// <summary>
        /// Set by StartWeb to the first listening URI, which is always the localhost one because
        /// LocalIPs lists it first.
        /// </summary>
        public static string url = "";
        public static string spath;
        public static string sdbfilepath;



        public void Start(int port, string sdbfilepath)
        {
            Server.sdbfilepath = sdbfilepath;
            // This runs before the try block, so an invalid path throws to the caller instead of
            // being logged.
            spath = new FileInfo(sdbfilepath).DirectoryName;

            try
            {
             StartWeb(port);
            }
            catch(Exception ex)
            {
                LogHelper.Error(ex);
            }
        }
        private string[] LocalIPs
        {
            get
            {
                var config = JsonHelper.ReadJsonToModel<dynamic>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"));
                string hostIP = config.appsettings.webHostIP;
                if (!string.IsNullOrEmpty(hostIP))//添加真实IP作为浏览器访问地址
                {
                    List<string> hosts = new List<string>();
                    hosts.Add("localhost");
                    hosts.Add(hostIP);
                    return hosts.ToArray();
                }
                else
                {
                    return new string[] { "localhost" };
                }
            }
        }

        private void StartWeb(int port)
        {
            Uri[] uris = new Uri[LocalIPs.Length];
            string[] sUris = new string[LocalIPs.Length];
            for(int i=0;i< LocalIPs.Length; i++)
            {
                uris[i] = new Uri("http://" + LocalIPs[i] + ":" + port.ToString());
                sUris[i] = uris[i].ToString();
            }         

            url = uris[0].ToString();

            var host = new WebHostBuilder()
                .UseUrls(sUris)
                .UseKestrel()
                .UseContentRoot(AppDomain.CurrentDomain.BaseDirectory)
                .UseWebRoot(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot"))
                .UseStartup<Startup>()
                .UseIISIntegration()
                .Build();

            host.Run();

            LogHelper.Info("上位机WebHost服务已启动，地址======>");
            foreach(Uri uri in uris)
            {
                LogHelper.Info(uri.ToString());
            }
            
        }
    }
}
