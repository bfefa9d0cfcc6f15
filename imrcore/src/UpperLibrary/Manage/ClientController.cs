/*
 * Serves the front end's index.html for the login and home routes mapped in Startup, leaving the
 * rest of the path to the client app.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Ixvino.IMR.Helper;
using Ixvino.IMR.Model;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Cors;
using Ixvino.IMR.Socket;

namespace Ixvino.IMR.UpperLibrary.Manage
{
    public class ClientController : Controller
    {
        [EnableCors("AllowSameDomain")]
        public ActionResult Login()
        {
            // The relative path is resolved as a virtual file under the web root.
            return File(@"index.html", "text/html");
        }
        [EnableCors("AllowSameDomain")]
        public ActionResult Home()
        {
            return File(@"index.html", "text/html");
        }
    }
}
