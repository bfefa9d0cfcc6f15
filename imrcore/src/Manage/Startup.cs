/*
 * Configures the ASP.NET Core host. ConfigureServices registers in-memory sessions, Application
 * Insights, an open CORS policy and MVC with Newtonsoft JSON, and Configure then uses them to
 * build the request pipeline. A request passes through CORS, the developer error page in
 * development, four static-file stages and session handling, then reaches the MVC route table.
 * Most routes send client-side paths such as Preview, PageDesign or token to
 * ClientController.Home, so a deep link into the front end receives index.html.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json.Serialization;

namespace Ixvino.IMR.Manage
{
    /// <summary>
    /// The host creates this class and calls ConfigureServices before Configure; both read the
    /// environment and configuration kept by the constructor.
    /// </summary>
    public class Startup
    {
        public Startup(IHostingEnvironment env, IConfiguration config)
        {
            HostingEnvironment = env;
            Configuration = config;
        }


        public IHostingEnvironment HostingEnvironment { get; }
        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container
        public void ConfigureServices(IServiceCollection services)
        {
            // Session data lives in this per-process memory cache, so it is lost on restart and
            // not shared between server instances; AddSession needs some IDistributedCache
            // registered.
            services.AddDistributedMemoryCache();
            services.AddSession(options =>
            {
                // The session is dropped after 10 seconds without a request, so session values
                // only survive between closely spaced calls.
                options.IdleTimeout = TimeSpan.FromSeconds(10);//设置session的过期时间  
                options.Cookie.HttpOnly = true;
                // An essential cookie is exempt from consent checks, so sessions work even when
                // the user has given no consent.
                options.Cookie.IsEssential = true;
            });

            services.AddApplicationInsightsTelemetry(Configuration);

            // This is the named policy that ClientController uses through
            // [EnableCors("AllowSameDomain")]; it accepts any origin, method and header.
            services.AddCors(o => o.AddPolicy("AllowSameDomain", b => b.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader()));

            // Endpoint routing must be off for the UseMvc route table in Configure.
            // DefaultContractResolver keeps C# property names as declared in JSON instead of the
            // camelCase default.
            services.AddMvc(o => o.EnableEndpointRouting = false).AddNewtonsoftJson(op => op.SerializerSettings.ContractResolver = new DefaultContractResolver());
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline
        public void Configure(IApplicationBuilder app)
        {
            // CORS runs ahead of all other middleware, so static-file responses are also covered
            // by this policy.
            app.UseCors(builder => builder.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader());
            if (HostingEnvironment.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            // Serves files from the host's web root at the site root; a request falls through to
            // the next stage when no file matches or its extension has no known content type.
            app.UseStaticFiles();
            // Serves the wwwroot folder next to the application binaries under the /wwwroot
            // prefix, e.g. /wwwroot/a.js maps to that folder's a.js.
            app.UseStaticFiles(new StaticFileOptions()
            {
                FileProvider = new PhysicalFileProvider(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot")),
                RequestPath = new PathString("/wwwroot")
            });
            //加入obj文件类型
            var provider = new FileExtensionContentTypeProvider();
            // Maps these two extensions explicitly so that the next stage serves them with these
            // content types.
            provider.Mappings[".obj"] = "application/object";
            provider.Mappings[".mtl"] = "text/plain";

            app.UseStaticFiles( new StaticFileOptions
            {
                ContentTypeProvider = provider
            });

            // In the last static stage, any remaining web-root file is served as
            // application/object whatever its extension.
            app.UseStaticFiles(new StaticFileOptions
            {
                ServeUnknownFileTypes = true,
                DefaultContentType = "application/object"
            });

            // Session is registered after the static-file stages, so only requests that reach MVC
            // load or create a session.
            app.UseSession();
            //自定义controller文件，自定义action
            app.UseMvc(routes =>
            {
                // Routes are tried in order. This first route has defaults for every segment, so
                // it can match the empty path and any path of up to three segments before the
                // routes below.
                routes.MapRoute(
                    name: "IMR",
                    template: "{controller=IMR}/{action=Auth}/{id?}");

                routes.MapRoute(
                   name: "Default",
                   template: string.Empty,
                   defaults: new { controller = "Client", action = "Login" });
                // Catch-all routes map front-end paths of any depth, e.g. Preview/a/b/c/d, to
                // Client.Home.
                routes.MapRoute(
                   name: "Client",
                   template: "Client/{*catchall}",
                   defaults: new { controller = "Client", action = "Home" });
                routes.MapRoute(
                 name: "Preview",
                 template: "Preview/{*catchall}/",
                 defaults: new { controller = "Client", action = "Home" });
                routes.MapRoute(
                 name: "Previewscale",
                 template: "Previewscale/{*catchall}/",
                 defaults: new { controller = "Client", action = "Home" });
                routes.MapRoute(
                 name: "Previewhtml",
                 template: "Previewhtml/{*catchall}/",
                 defaults: new { controller = "Client", action = "Home" });
                routes.MapRoute(
                  name: "PageDesign",
                  template: "PageDesign/{*catchall}/",
                  defaults: new { controller = "Client", action = "Home" });
                routes.MapRoute(
                   name: "PageHtmlDesign",
                   template: "PageHtmlDesign/{*catchall}/",
                   defaults: new { controller = "Client", action = "Home" });
                routes.MapRoute(
                 name: "Previewscalehtml",
                 template: "Previewscalehtml/{*catchall}/",
                 defaults: new { controller = "Client", action = "Home" });
                routes.MapRoute(
               name: "Websockettest",
               template: "Websockettest/{*catchall}/",
               defaults: new { controller = "Client", action = "Home" });
                routes.MapRoute(
                name: "Activation",
                template: "Activation/{*catchall}/",
                defaults: new { controller = "Client", action = "Home" });
                routes.MapRoute(
                 name: "Client2",
                 template: "Client/{*catchall}/",
                 defaults: new { controller = "Client", action = "Home" });
                routes.MapRoute(
                name: "previewNew",
                template: "previewNew/{*catchall}/",
                defaults: new { controller = "Client", action = "Home" });
                routes.MapRoute(
              name: "token",
              template: "token/{*catchall}/",
              defaults: new { controller = "Client", action = "Home" });

            });
        }
    }
}
