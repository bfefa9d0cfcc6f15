/*
 * Routes HTTP calls into plug-in assemblies loaded by reflection, and keeps each logged-in user as
 * a byte buffer in IMRCache. The login endpoints call the Login type of the WebApi DLL, turn the
 * user into a buffer and cache it under the user's PK, with a timeout read from config.json; later
 * calls send that key as sessionid. The generic endpoints pass through Execute. Execute has
 * GetReturnObject resolve prefix, class and method, bind JSON arguments, refresh the cached buffer
 * and invoke, then shapes the ReturnObject into JSON, a status code or a file. The template and
 * widget endpoints call the PageTemplate type the same way, and the connector endpoints build a
 * file manager from the UpperFile DLL on each request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Mvc;
using Ixvino.IMR.Model;
using Ixvino.IMR.Helper;
using Ixvino.IMR.Manage;
using Microsoft.AspNetCore.Http;
using System.Net.Http.Headers;

namespace Ixvino.IMR.UpperLibrary.Manage
{
    /// <summary>
    /// The [controller] token takes the controller's name, so every route below sits under that
    /// segment, and the untemplated Post answers a POST to the segment itself.
    /// </summary>
    [Route("[controller]")]
    public class IMRController : Controller
    {
        /// <summary>
        /// Root directory for the plug-in DLLs that GetReturnObject resolves by prefix. It is the
        /// process working directory, not the application base directory that config.json is read
        /// from.
        /// </summary>
        private string AssemblyPath
        {
            get
            {
                return Directory.GetCurrentDirectory();
            }
        }

        /// <summary>
        /// Session lifetime in minutes, read from appsettings.sessiontimeout in config.json on
        /// every access, so an edit to the file applies from the next login or call. Callers
        /// convert it to seconds for IMRCache, e.g. 30 becomes 1800.
        /// </summary>
        private int SessionTimeout
        {
            get
            {
                dynamic config = JsonHelper.ReadJsonToModel<object>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"));
                return config.appsettings.sessiontimeout;
            }
        }

        /// <summary>
        /// Storage root handed to the file connector's MapPath. Like SessionTimeout it rereads
        /// config.json each time, here taking appsettings.skyDrivepath.
        /// </summary>
        private string SkyDrivepath
        {
            get
            {
                dynamic config = JsonHelper.ReadJsonToModel<object>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"));
                return config.appsettings.skyDrivepath;
            }
        }

        /// <summary>
        /// 登录（httppost）
        /// </summary>
        /// <param name="SLOGINNAME"></param>
        /// <param name="SPASSWORD"></param>
        /// <returns></returns>
        [HttpPost("Auth")]
        public ActionResult Auth(string SLOGINNAME, string SPASSWORD)
        {
            // Credentials are bound from the request's simple values and passed to AuthPost, whose
            // JSON carries either the user object or the innermost exception.
            return AuthPost(SLOGINNAME, SPASSWORD);
        }

        /// <summary>
        /// token自动登录（httppost）
        /// </summary>
        /// <param name="USERTOKEN"></param>
        /// <returns></returns>
        [HttpPost("AuthToken")]
        public ActionResult Auth(string USERTOKEN)
        {
            // Shares the name Auth with the credentials overload; only their routes tell the two
            // apart.
            return AuthToken(USERTOKEN);
        }

        /// <summary>
        /// 登出
        /// </summary>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        [HttpPost("Logout")]
        public JsonResult Logout(Guid sessionid)
        {
            // Only removes the session's cache entry; see LogoutPost.
            return LogoutPost(sessionid);
        }
        
        /// <summary>
        /// 【发布静态文件】post方式，带json的参数
        /// </summary>
        /// <param name="sessionid"></param>
        /// <param name="prefix"></param>
        /// <param name="classname"></param>
        /// <param name="methodname"></param>
        /// <param name="jsonargs"></param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult Post(Guid sessionid, string prefix, string classname, string methodname, string jsonargs)
        {
            // Logs every routed argument, jsonargs included, to the console before dispatch.
            Console.WriteLine("进入了路由{0}，{1}，{2}，{3}，{4}", sessionid, prefix, classname, methodname, jsonargs);
            return PostALLAction(sessionid, prefix, classname, methodname, jsonargs);
        }

        /// <summary>
        /// 根据sessionid获取登陆用户信息（httpget）
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        [HttpGet("GetLoginUserBySessionID")]
        public JsonResult GetLoginUserBySessionID(Guid PK)
        {
            return GetLoginUserBySessionIDAction(PK);
        }

        /// <summary>
        /// 【发布静态文件】get方式，带json的参数
        /// </summary>
        /// <param name="sessionid"></param>
        /// <param name="prefix"></param>
        /// <param name="classname"></param>
        /// <param name="methodname"></param>
        /// <param name="jsonargs"></param>
        /// <returns></returns>
        [HttpGet("GetData")]
        public IActionResult GetData(Guid sessionid, string prefix, string classname, string methodname, string jsonargs)
        {
            // GET counterpart of Post. Both end in Execute, so the same status codes, file
            // downloads and login refresh apply.
            return Execute(sessionid, prefix, classname, methodname, jsonargs);
        }

        /// <summary>
        /// 获取页面的脚本（httpget）
        /// </summary>
        /// <param name="sessionid"></param>
        /// <param name="prefix"></param>
        /// <param name="pk_page"></param>
        /// <param name="stype"></param>
        /// <returns></returns>
        [HttpGet("GetJS")]
        public ActionResult GetJS(Guid sessionid, string prefix, Guid? pk_page, string stype, Guid? pk_upper_entity = null)
        {
            // pk_page and pk_upper_entity are packed into JSON for Page.GetPageJS inside the
            // assembly named by prefix.
            return GetJSAction(sessionid, prefix, pk_page, stype, pk_upper_entity);
        }

        /// <summary>
        /// 获取SQL结果（httpget）
        /// </summary>
        /// <param name="sessionid"></param>
        /// <param name="prefix"></param>
        /// <param name="sql"></param>
        /// <param name="sdbname"></param>
        /// <returns></returns>
        [HttpGet("GetDataBySQL")]
        public ActionResult GetDataBySQL(Guid sessionid, string prefix, string sql, string sdbname)
        {
            // Forwards sql and sdbname as JSON arguments to Database.GetDataBySQL in the prefix
            // assembly, after the same session check in GetReturnObject.
            return GetDataBySQLAction(sessionid, prefix, sql, sdbname);
        }


        /// <summary>
        /// 文件管理后台桥接方法（httpget）
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="subFolder"></param>
        /// <returns></returns>
        [HttpGet("connector")]
        public ActionResult ConnectorG(string folder, string subFolder)
        {
            // Hands the live request to ConnectorGet, which reads its fixed set of query keys
            // itself.
            return ConnectorGet(folder, subFolder, Request);
        }

        /// <summary>
        /// 文件管理后台桥接方法（httppost）
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="subFolder"></param>
        /// <returns></returns>
        [HttpPost("connector")]
        public ActionResult ConnectorP(string folder, string subFolder)
        {
            // ConnectorPost merges query and form values and takes uploads from the request's form
            // files.
            return ConnectorPost(folder, subFolder, Request);
        }

        [HttpPost("Activation")]
        /// <summary>
        /// 获取指定方法调用的结果（用于调用PageTemplate或Widget方法）
        /// </summary>
        /// <param name="methodName">要调用的方法名称，如GetPublicPageTemplate</param>
        /// <param name="parameters">Method参数</param>
        /// <returns></returns>
        private object GetMethodResultForPageTemplate(string methodName, params object[] parameters)
        {
            // Loads the WebApi DLL from Server.spath and creates a new PageTemplate for each call.
            // The method is found by name only and receives the arguments by position, so their
            // count and order must match its signature. A name that is not found leaves method
            // null, the Invoke line then throws, and each caller stores that exception in its
            // ReturnObject.
            Assembly assembly = AssemblyFactory.GetAssembly("Ixvino.IMR.WebApi.dll", Server.spath, false);
            object pageTemplate = assembly.CreateInstance("Ixvino.IMR.WebApi.PageTemplate");
            if (pageTemplate == null)
            {
                throw new Exception("对象 Ixvino.IMR.WebApi.Login 为 null");
            }
            MethodInfo method = pageTemplate.GetType().GetMethod(methodName);
            // Exceptions thrown inside the target arrive wrapped in TargetInvocationException, and
            // callers unwrap them with GetRealException.
            return method.Invoke(pageTemplate, parameters);
        }

        /// <summary>
        ///  取得公共模板列表（httpget）
        /// </summary>
        /// <param name="PAGETEMPLATETYPE">模板类型</param>
        /// <param name="PAGEINDEX">页码</param>
        /// <param name="PAGESIZE">每页显示的数量</param>
        /// <returns></returns>
        [HttpGet("GetPublicPageTemplate")]
        public IActionResult GetPublicPageTemplte(int PAGETEMPLATETYPE, int PAGEINDEX, int PAGESIZE = 12)
        {
            // Each template and widget endpoint below has one shape: a fresh ReturnObject gets
            // either Value from the reflected call or the innermost exception. It is returned
            // through Json with the default 200 status, so clients must check Exception to detect
            // failure.
            ReturnObject ret = new ReturnObject();
            try
            {
                // PAGESIZE is 12 when the query omits it. The three values go by position as type,
                // page index and page size.
                ret.Value = GetMethodResultForPageTemplate("GetPublicPageTemplate", PAGETEMPLATETYPE, PAGEINDEX, PAGESIZE);
            }
            catch (Exception ex)
            {
                ret.Exception = GetRealException(ex);
            }
            return Json(ret);
        }


        /// <summary>
        ///获取代码列表（httpget）
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        [HttpGet("GetPublicPageTemplteByPK")]
        public IActionResult GetPublicPageTemplteByPK(Guid PK)
        {
            ReturnObject ret = new ReturnObject();
            try
            {
                // Calls the reflected method GetByPK, whose name differs from this route's.
                ret.Value = GetMethodResultForPageTemplate("GetByPK", PK);
            }
            catch (Exception ex)
            {
                ret.Exception = GetRealException(ex);
            }
            return Json(ret);
        }

        /// <summary>
        /// 获取模板内容
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        [HttpGet("GetPageTemplateContentByPK")]
        public IActionResult GetPageTemplateContentByPK(Guid PK)
        {
            ReturnObject ret = new ReturnObject();
            try
            {
                ret.Value = GetMethodResultForPageTemplate("GetPageTemplateContentByPK", PK);
            }
            catch (Exception ex)
            {
                ret.Exception = GetRealException(ex);
            }
            return Json(ret);
        }

        /// <summary>
        ///获取代码列表（httpget）
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        [HttpGet("GetPublicPageTemplteByCode")]
        public IActionResult GetPublicPageTemplteByCode(string code)
        {
            ReturnObject ret = new ReturnObject();
            try
            {
                // The reflected name is the literal GetPublicPageTemplteByCode, so it must match
                // the target method's spelling exactly.
                ret.Value = GetMethodResultForPageTemplate("GetPublicPageTemplteByCode", code);
            }
            catch (Exception ex)
            {
                ret.Exception = GetRealException(ex);
            }
            return Json(ret);
        }

        /// <summary>
        /// 获取代码
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        [HttpGet("GetCodeByPK")]
        public IActionResult GetCodeByPK(Guid PK)
        {
            ReturnObject ret = new ReturnObject();
            try
            {
                ret.Value = GetMethodResultForPageTemplate("GetCodeByPK", PK);
            }
            catch (Exception ex)
            {
                ret.Exception = GetRealException(ex);
            }
            return Json(ret);
        }

        /// <summary>
        /// 【分页查询微件列表】
        /// </summary>
        /// <param name="PAGEINDEX">页码</param>
        /// <param name="WIDGET">微件类型</param>
        /// <param name="PAGESIZE">每页显示的数量</param>
        /// <param name="ISAVAILABLE">是否可用</param>
        /// <returns></returns>
        [HttpGet("GetWidgetListByPage")]
        public IActionResult GetWidgetListByPage(int PAGEINDEX, WIDGETTYPE WIDGET, int PAGESIZE = 10, bool? ISAVAILABLE = null)
        {
            ReturnObject ret = new ReturnObject();
            try
            {
                // Five positional arguments are passed, with an explicit null in fourth place, so
                // the target's fourth parameter always receives null. ISAVAILABLE stays null when
                // the query omits it.
                ret.Value = GetMethodResultForPageTemplate("GetWidgetListByPage", PAGEINDEX, WIDGET, PAGESIZE, null, ISAVAILABLE);
            }
            catch (Exception ex)
            {
                ret.Exception = GetRealException(ex);
            }
            return Json(ret);
        }

        /// <summary>
        /// 【根据微件PK取微件对象】
        /// </summary>
        /// <param name="pk">微件PK</param>
        /// <returns></returns>
        [HttpGet("GetWidgetByPK")]
        public IActionResult GetWidgetByPK(Guid pk)
        {
            ReturnObject ret = new ReturnObject();
            try
            {
                ret.Value = GetMethodResultForPageTemplate("GetWidgetByPK", pk);
            }
            catch (Exception ex)
            {
                ret.Exception = GetRealException(ex);
            }
            return Json(ret);
        }

        /// <summary>
        /// 【根据微件PK或微件编号取微件对象】
        /// </summary>
        /// <param name="code">微件编号</param>
        /// <param name="PK">微件PK</param>
        /// <returns></returns>
        [HttpGet("GetWidgetByCode")]
        public IActionResult GetWidgetByCode(string code, Guid? PK = null)
        {
            ReturnObject ret = new ReturnObject();
            try
            {
                // PK is optional; when the query omits it, a null Guid? is passed after code.
                ret.Value = GetMethodResultForPageTemplate("GetWidgetByCode", code, PK);
            }
            catch (Exception ex)
            {
                ret.Exception = GetRealException(ex);
            }
            return Json(ret);
        }

        /// <summary>
        /// 获取指定方法调用的结果（用于服务调用Login，添加此段）
        /// </summary>
        /// <param name="methodname"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private object GetMethodResultForLogin(string methodname, params object[] parameters)
        {
            // Writes each argument's runtime type to the console, or an empty value for a null
            // argument.
            foreach (object t in parameters) {
                Console.WriteLine("对象是{0}", t?.GetType());
            }
            // Loads the same DLL as GetMethodResultForPageTemplate but targets the Login type,
            // creating a new instance for each call. Every call also logs the full name of each
            // exported type in the assembly.
            Assembly assembly = AssemblyFactory.GetAssembly("Ixvino.IMR.WebApi.dll", Server.spath, false);
            //查看assembly由那些类
            foreach (Type t in assembly.ExportedTypes) {
                Console.WriteLine("类的全名称是{0}", t.FullName);
            }
            object login = assembly.CreateInstance("Ixvino.IMR.WebApi.Login");
            if (login == null)
            {
                throw new Exception("对象 Ixvino.IMR.WebApi.Login 为 null");
            }
            MethodInfo method = login.GetType().GetMethod(methodname);
            return method.Invoke(login, parameters);
        }

        /// <summary>
        /// 公共方法
        /// </summary>
        /// <param name="sessionid"></param>
        /// <param name="prefix"></param>
        /// <param name="classname"></param>
        /// <param name="methodname"></param>
        /// <param name="jsonargs"></param>
        /// <returns></returns>
        private ReturnObject GetReturnObject(Guid sessionid, string prefix, string classname, string methodname, string jsonargs)
        {
            Console.WriteLine("参数{0}，{1}，{2}，{3}", sessionid, prefix, classname, methodname);
            Console.WriteLine("进入了GetReturnObject");
            // Core dispatcher shared by Execute, GetJSAction and GetDataBySQLAction. Failures
            // before the invocation do not throw: they put an HttpStatusCode in Value, and callers
            // turn it into a bare status response. Exceptions during binding, hooks or invocation
            // land in Exception instead.
            ReturnObject returnObject = new ReturnObject();
            try
            {
                // An empty session id or any missing routing part yields 402 in Value before any
                // file or cache is touched.
                if (sessionid == Guid.Empty || string.IsNullOrEmpty(prefix) || string.IsNullOrEmpty(classname) || string.IsNullOrEmpty(methodname))
                {
                    Console.WriteLine("错误402");
                    returnObject.Value = HttpStatusCode.PaymentRequired;
                    return returnObject;
                }
                // The prefix names both the DLL in AssemblyPath and the namespace of the class.
                // E.g. prefix Demo.Lib with classname Page loads Demo.Lib.dll and looks up type
                // Demo.Lib.Page.
                string assemblyPathname = Path.GetFullPath(Path.Combine(this.AssemblyPath, prefix + ".dll"));
                // The resolved file must sit directly in AssemblyPath and must exist. A prefix
                // such as ../Other resolves to the parent directory and sub/Other resolves below
                // it, and both give 404 here before any load.
                if (Path.GetDirectoryName(assemblyPathname) != Path.GetFullPath(this.AssemblyPath) || !System.IO.File.Exists(assemblyPathname))
                {
                    // 返回代码 404 的意思是，找不到请求的对象
                    Console.WriteLine("检查prefix是否存在");
                    returnObject.Value = HttpStatusCode.NotFound;
                    return returnObject;
                }
                // The session must already be cached by a login. The stored value is cast to
                // byte[], so the entry must hold the buffer written by AuthPost, AuthToken or an
                // earlier refresh.
                object value = IMRCache.GetValue(sessionid.ToString());
                byte[] loginUserBuffer = value != null ? (byte[])value : null;
                if (loginUserBuffer == null)
                {
                    // 返回代码 401 的意思是，权限不足，而要求不能为空的话怎么处理，那么就只能提示缺陷了
                    returnObject.Value = HttpStatusCode.Unauthorized;
                    return returnObject;
                }
                // AssemblyFactory is given AssemblyPath here, while the WebApi and UpperFile loads
                // use Server.spath.
                Assembly assembly = AssemblyFactory.GetAssembly(prefix + ".dll", AssemblyPath, false);
                if (assembly == null)
                {
                    // 返回代码 404 的意思是，找不到请求的对象
                    returnObject.Value = HttpStatusCode.NotFound;
                    Console.WriteLine("未找到反射{0}", prefix);
                    return returnObject;
                }
                Type type = assembly.GetType(prefix + "." + classname);
                if (type == null)
                {
                    // 返回代码 404 的意思是，找不到请求的对象
                    returnObject.Value = HttpStatusCode.NotFound;
                    Console.WriteLine("未找到类库{0}", classname);
                    return returnObject;
                }
                // The lookup is by name only among public methods. An overloaded name makes
                // GetMethod throw AmbiguousMatchException, which the catch reports in Exception.
                MethodInfo methodInfo = type.GetMethod(methodname);
                if (methodInfo == null)
                {
                    // 返回代码 404 的意思是，找不到请求的对象
                    returnObject.Value = HttpStatusCode.NotFound;
                    Console.WriteLine("未找到方法{0}", methodname);
                    return returnObject;
                }
                ParameterInfo[] parameters = methodInfo.GetParameters();
                Console.WriteLine("组织参数");
                // When jsonargs is null or empty the loop is skipped and every argument stays
                // null, including parameters that have defaults or take a Stream.
                object[] arguments = new object[parameters.Length];
                if (!string.IsNullOrEmpty(jsonargs))
                {
                    // Invalid JSON throws here and is reported through Exception. Arguments are
                    // matched to parameters by exact, case-sensitive property name.
                    JObject jObject = JObject.Parse(jsonargs);
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        // A missing property takes the parameter's declared default when there is
                        // one; DefaultValue is DBNull.Value when there is none. Without a default
                        // the parameter goes on through the type checks below and ends as null.
                        if (jObject[parameters[i].Name] == null)
                        {
                            if (parameters[i].DefaultValue != DBNull.Value)
                            {
                                arguments[i] = parameters[i].DefaultValue;
                                continue;
                            }
                        }
                        // Empty strings are replaced before conversion, because "" cannot convert
                        // to these types: it becomes null for Guid?, Guid.Empty for Guid and false
                        // for bool. E.g. Edit(Guid pk, bool active = true) called with {"pk":""}
                        // receives Guid.Empty and true, since the missing active takes its
                        // default.
                        if (parameters[i].ParameterType == typeof(Guid?))
                        {
                            if (jObject[parameters[i].Name] != null && jObject[parameters[i].Name].ToString() == string.Empty)
                                jObject[parameters[i].Name] = null;
                        }
                        if (parameters[i].ParameterType == typeof(Guid))
                        {
                            if (jObject[parameters[i].Name] != null && jObject[parameters[i].Name].ToString() == string.Empty)
                                jObject[parameters[i].Name] = Guid.Empty;
                        }
                        if (parameters[i].ParameterType == typeof(bool))
                        {
                            if (jObject[parameters[i].Name] != null && jObject[parameters[i].Name].ToString() == string.Empty)
                                jObject[parameters[i].Name] = false;
                        }
                        // A Stream parameter ignores the JSON and gets the first uploaded form
                        // file's stream, or stays null when no file is sent. On a request without
                        // form content, Request.Form throws InvalidOperationException, and the
                        // catch reports it.
                        if (parameters[i].ParameterType == typeof(Stream))
                        {
                            if (this.Request.Form.Files.Count > 0 && this.Request.Form.Files[0] != null)
                                arguments[i] = this.Request.Form.Files[0].OpenReadStream();
                        }
                        else if (jObject[parameters[i].Name] == null)
                            arguments[i] = null;
                        else
                            arguments[i] = jObject[parameters[i].Name].ToObject(parameters[i].ParameterType);
                    }
                }
                Console.WriteLine("初始化类型");
                // The class needs a public parameterless constructor, otherwise Activator throws
                // and the catch reports it. A new instance is created for each request.
                object instance = Activator.CreateInstance(type);
                if (instance == null)
                {
                    // 返回代码 404 的意思是，找不到请求的对象
                    returnObject.Value = HttpStatusCode.NotFound;
                    Console.WriteLine("创建类型实体{0}", type);
                    return returnObject;
                }
                // Optional hook: a class that has SetAssemblyPath receives the plug-in directory
                // before its method runs.
                MethodInfo setAssemblyPath = instance.GetType().GetMethod("SetAssemblyPath");
                if (setAssemblyPath != null)
                {
                    setAssemblyPath.Invoke(instance, new object[1] { AssemblyPath });
                }
                Console.WriteLine("初始化类型1");
                // Optional hook: SetLoginUser receives the cached buffer and returns a buffer,
                // which is stored back under the same key with a full timeout. So each call into a
                // class with this hook restarts the session's lifetime.
                MethodInfo setLoginUser = instance.GetType().GetMethod("SetLoginUser");
                if (setLoginUser != null)
                {
                    Console.WriteLine("初始化类型2");
                    // The hook must return a byte[]. Otherwise the cast throws and the target
                    // method is never invoked.
                    byte[] renewedBuffer = (byte[])setLoginUser.Invoke(instance, new object[1] { loginUserBuffer });

                    if (IMRCache.Exists(sessionid.ToString()))
                    {
                        Console.WriteLine("初始化类型3");
                        // E.g. a timeout of 20 minutes becomes 1200 seconds.
                        int sessionTimeoutInt = Convert.ToInt32(TimeSpan.FromMinutes(SessionTimeout).TotalSeconds);
                        IMRCache.SetValue(sessionid.ToString(), renewedBuffer, sessionTimeoutInt);
                    }
                    else
                    {
                        Console.WriteLine("初始化类型4");
                        int sessionTimeoutInt = Convert.ToInt32(TimeSpan.FromMinutes(SessionTimeout).TotalSeconds);
                        IMRCache.SetValue(sessionid.ToString(), renewedBuffer, sessionTimeoutInt);
                    }
                }
                Console.WriteLine("初始化类型5");
                // Value holds whatever the target returns; a void method leaves it null.
                returnObject.Value = methodInfo.Invoke(instance, arguments);//执行方法
            }
            catch (Exception ex)
            {
                Console.WriteLine("错误是{0}", ex.Message);
                returnObject.Exception = GetRealException(ex);
            }
            return returnObject;
        }

        /// <summary>
        /// 公共执行API方法
        /// </summary>
        /// <param name="sessionid"></param>
        /// <param name="prefix"></param>
        /// <param name="classname"></param>
        /// <param name="methodname"></param>
        /// <param name="jsonargs"></param>
        /// <returns></returns>
        private ActionResult Execute(Guid sessionid, string prefix, string classname, string methodname, string jsonargs)
        {

            Console.WriteLine("进入了Execute");
            // Turns the ReturnObject into a response. An HttpStatusCode Value becomes a bare
            // status, and two export cases become file downloads. A User or Company edit may
            // refresh the cached login user, and everything else is returned as JSON.
            ReturnObject returnObject = GetReturnObject(sessionid, prefix, classname, methodname, jsonargs);
            if (returnObject.Value is HttpStatusCode)
            {
                // E.g. an uncached session gives 401 and an unknown class gives 404, both with no
                // body.
                return new StatusCodeResult((int)returnObject.Value);
            }
            // Deploy.GetPackage must return the package bytes. An exception is rethrown rather
            // than wrapped in JSON, and the download is always named data.sqlite.
            if (classname == "Deploy" && methodname == "GetPackage")
            {
                if (returnObject.Exception != null) throw returnObject.Exception;
                return File((byte[])returnObject.Value, "application/octet-stream", "data.sqlite");
            }

            // For Page or Variable Export, Value must be a server file path string, which is
            // streamed back as an attachment.
            if ((classname == "Page" || classname == "Variable") && methodname == "Export")
            {

                try
                {
                    // The attachment name is set through the header, since the PhysicalFileResult
                    // below is given no download name.
                    this.Response.Headers["Content-Disposition"] = new ContentDispositionHeaderValue("attachment")
                    {
                        FileName = "导出数据.sqlite"
                    }.ToString();
                    return new PhysicalFileResult(returnObject.Value.ToString(), "application/octet-stream");
                }
                catch (System.Exception ex)
                {
                    throw ex;
                }

            }

            // 更新登录人信息
            if ((classname.Equals("User") || classname.Equals("Company")) && methodname.Equals("Edit"))
            {
                // After a User or Company Edit, the cached login user is rebuilt when the edited
                // record is the signed-in user or their company. The buffer is read again here
                // because GetReturnObject may already have replaced it through SetLoginUser.
                object cached = IMRCache.GetValue(sessionid.ToString());
                byte[] loginUserBuffer = cached != null ? (byte[])cached : null;
                if (loginUserBuffer != null)
                {
                    object loginUser = GetMethodResultForLogin("GetLoginUserFromBuffer", loginUserBuffer);
                    // A KR_USER result is compared with LoginUser.User.PK; any other non-null
                    // result is cast to KR_COMPANY and compared with LoginUser.Company.PK. Editing
                    // someone else's record therefore leaves the cache as it was.
                    if (loginUser != null && returnObject.Value != null && (returnObject.Value is KR_USER user ? user.PK == ((LoginUser)loginUser).User.PK : ((KR_COMPANY)returnObject.Value).PK == ((LoginUser)loginUser).Company.PK))
                    {
                        // Placeholder; the outer condition admits only User or Company, so one
                        // case always replaces it.
                        object renewedBuffer = new object();

                        switch(classname){
                            case "User":
                                // RenewLoginUserBuffer takes six positional arguments: the login
                                // user, then the edited user in second place or the edited company
                                // in third, with the rest null.
                                renewedBuffer = GetMethodResultForLogin("RenewLoginUserBuffer", loginUser, returnObject.Value, null, null, null, null);
                                break;
                            case "Company":
                                renewedBuffer = GetMethodResultForLogin("RenewLoginUserBuffer", loginUser, null, returnObject.Value, null, null, null);
                                break;
                        }


                        // The renewed buffer is stored under the session key with a fresh full
                        // timeout.
                        int sessionTimeoutInt = Convert.ToInt32(TimeSpan.FromMinutes(this.SessionTimeout).TotalSeconds);
                        IMRCache.SetValue(sessionid.ToString(), (byte[])renewedBuffer, sessionTimeoutInt);
                    }
                }
                // The edit's ReturnObject is returned unchanged whether or not the cache was
                // refreshed.
                return Json(returnObject);
            }
            else
            {
                return Json(returnObject);
            }
        }


        /// <summary>
        /// 返回真实的异常
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        private Exception GetRealException(Exception ex)
        {
            // Follows InnerException down to the last one. E.g. a TargetInvocationException from a
            // reflected call that wraps an InvalidOperationException yields the
            // InvalidOperationException; an exception with no inner one is returned as it is.
            // Callers only pass caught, non-null exceptions.
            if (ex.InnerException == null)
            {
                return ex;
            }
            else
            {
                return GetRealException(ex.InnerException);
            }
        }

        /// <summary>
        /// 登录动作
        /// </summary>
        /// <param name="SLOGINNAME"></param>
        /// <param name="SPASSWORD"></param>
        /// <returns></returns>
        private JsonResult AuthPost(string SLOGINNAME, string SPASSWORD)
        {
            // The Login plug-in authenticates, and its result must expose a Guid property PK.
            // GetLoginUserBuffer turns the user into bytes that are cached under that PK, the key
            // later requests send as sessionid. A failure at any step ends up in Exception with
            // Value left null.
            ReturnObject ret = new ReturnObject();
            Console.WriteLine("post方法中的登录名是{0}", SLOGINNAME);
            try
            {
                // A null result from Auth is turned into an exception, so it is reported through
                // Exception rather than as an empty Value.
                object user = GetMethodResultForLogin("Auth", SLOGINNAME, SPASSWORD);
                if (user == null)
                {
                    throw new Exception("登陆返回null");
                }
                PropertyInfo pkProperty = user.GetType().GetProperty("PK");
                // The cast requires PK to hold a non-nullable Guid.
                var pk = (System.Guid)pkProperty.GetValue(user, null);

                byte[] buffer = (byte[])GetMethodResultForLogin("GetLoginUserBuffer", user);

                int sessionTimeoutInt = Convert.ToInt32(TimeSpan.FromMinutes(SessionTimeout).TotalSeconds);
                // A second login of the same user overwrites this entry and restarts its timeout.
                IMRCache.SetValue(pk.ToString(), buffer, sessionTimeoutInt);//设置到缓存中

                ret.Value = user;
            }
            catch (Exception ex)
            {
                ret.Exception = GetRealException(ex);
            }

            return new JsonResult(ret);
        }


        /// <summary>
        /// token自动登录
        /// </summary>
        /// <param name="userToken"></param>
        /// <returns></returns>
        private JsonResult AuthToken(string userToken)
        {
            // Same flow as AuthPost, with the token passed to Login.AuthToken; the user is cached
            // under its PK in the same way.
            ReturnObject ret = new ReturnObject();
            try
            {
                object user = GetMethodResultForLogin("AuthToken", userToken);
                if (user == null)
                {
                    throw new Exception("登陆返回null");
                }
                PropertyInfo pkProperty = user.GetType().GetProperty("PK");
                var pk = (System.Guid)pkProperty.GetValue(user, null);

                byte[] buffer = (byte[])GetMethodResultForLogin("GetLoginUserBuffer", user);

                int sessionTimeoutInt = Convert.ToInt32(TimeSpan.FromMinutes(SessionTimeout).TotalSeconds);
                IMRCache.SetValue(pk.ToString(), buffer, sessionTimeoutInt);//设置到缓存中

                ret.Value = user;
            }
            catch (Exception ex)
            {
                ret.Exception = GetRealException(ex);
            }

            return new JsonResult(ret);
        }



        /// <summary>
        /// 登出
        /// </summary>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        private JsonResult LogoutPost(Guid sessionid)
        {
            ReturnObject ret = new ReturnObject();
            try
            {
                // Only the cache entry is removed and Value stays null. Later calls with this id
                // then get 401 from GetReturnObject.
                IMRCache.Remove(sessionid.ToString());
            }
            catch (Exception ex)
            {
                ret.Exception = GetRealException(ex);
            }

            return new JsonResult(ret);
        }

        /// <summary>
        /// 根据sessionid获取登陆用户信息
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        private JsonResult GetLoginUserBySessionIDAction(Guid PK)
        {
            ReturnObject ret = new ReturnObject();
            try
            {
                // Guid.Empty or an uncached key leaves both Value and Exception null, so the JSON
                // alone does not tell these cases apart.
                if (PK != Guid.Empty)
                {
                    byte[] buffer = (byte[])IMRCache.GetValue(PK.ToString());

                    if (buffer != null)
                    {
                        // The buffer is decoded back into the login user object by
                        // Login.GetLoginUserFromBuffer.
                        ret.Value = GetMethodResultForLogin("GetLoginUserFromBuffer", buffer);
                    }
                }
            }
            catch (Exception ex)
            {
                ret.Exception = GetRealException(ex);
            }

            return new JsonResult(ret);
        }

        /// <summary>
        /// 采用【post】方式的所有调用方法
        /// </summary>
        /// <param name="sessionid"></param>
        /// <param name="prefix"></param>
        /// <param name="classname"></param>
        /// <param name="methodname"></param>
        /// <param name="jsonargs"></param>
        /// <returns></returns>
        [NonAction]
        public ActionResult PostALLAction(Guid sessionid, string prefix, string classname, string methodname, string jsonargs)
        {
            // Public but marked NonAction, so MVC gives it no route; Post is what reaches it.
            Console.WriteLine("进入了PostALLAction");
            return Execute(sessionid, prefix, classname, methodname, jsonargs);
        }

        /// <summary>
        /// 【发布静态文件】带json的参数
        /// </summary>
        /// <param name="sessionid"></param>
        /// <param name="prefix"></param>
        /// <param name="classname"></param>
        /// <param name="methodname"></param>
        /// <param name="jsonargs"></param>
        /// <returns></returns>
        [NonAction]
        public ActionResult GetDataAction(Guid sessionid, string prefix, string classname, string methodname, string jsonargs)
        {
            // Gets no route because of NonAction, and runs Execute just as GetData does.
            return Execute(sessionid, prefix, classname, methodname, jsonargs);
        }

        /// <summary>
        /// 获取页面的脚本
        /// </summary>
        /// <param name="sessionid"></param>
        /// <param name="prefix"></param>
        /// <param name="pk_page"></param>
        /// <param name="stype"></param>
        /// <returns></returns>
        [NonAction]
        public ActionResult GetJSAction(Guid sessionid, string prefix, Guid? pk_page, string stype, Guid? pk_upper_entity = null)
        {
            string classname = "Page";
            string methodname = "GetPageJS";
            // Both ids are serialised even when null, so the JSON always carries the pk_page and
            // pk_upper_entity properties.
            string jsonargs = JsonConvert.SerializeObject(new
            {
                pk_page = pk_page,
                pk_upper_entity = pk_upper_entity
            });
            Console.WriteLine("参数{0}，{1}，{2}，{3}，{4}", sessionid, prefix, classname, methodname, jsonargs);
            ReturnObject returnObject = GetReturnObject(sessionid, prefix, classname, methodname, jsonargs);
            if (returnObject.Value is HttpStatusCode)
            {
                return new StatusCodeResult((int)returnObject.Value);
            }
            // Unlike Execute, this returns an exception as the bare exception JSON and success as
            // plain text from Value.ToString(), so GetPageJS must return the script text.
            if (returnObject.Exception != null) return new JsonResult(returnObject.Exception);
            else return Content(returnObject.Value.ToString());
        }

        /// <summary>
        /// 获取SQL结果
        /// </summary>
        /// <param name="sessionid"></param>
        /// <param name="prefix"></param>
        /// <param name="sql"></param>
        /// <param name="sdbname"></param>
        /// <returns></returns>
        [NonAction]
        public ActionResult GetDataBySQLAction(Guid sessionid, string prefix, string sql, string sdbname)
        {
            string classname = "Database";
            string methodname = "GetDataBySQL";
            string jsonargs = JsonConvert.SerializeObject(new
            {
                sql = sql,
                sdbname = sdbname
            });
            ReturnObject returnObject = GetReturnObject(sessionid, prefix, classname, methodname, jsonargs);
            if (returnObject.Value is HttpStatusCode)
            {
                return new StatusCodeResult((int)returnObject.Value);
            }
            // Errors come back as the bare exception, and success as the whole ReturnObject.
            if (returnObject.Exception != null) return new JsonResult(returnObject.Exception);
            else return new JsonResult(returnObject);
        }

        /// <summary>
        /// 文件管理专用（httppost）
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="subFolder"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [NonAction]
        public ActionResult ConnectorPost(string folder, string subFolder, HttpRequest request)
        {
            // Builds a file manager from the UpperFile DLL on each request. MapPath turns
            // ~/Files/{folder} into a physical directory under the configured storage root, which
            // is created if absent. A driver gets one root for that directory, and a Connector
            // wraps the driver and runs the command from the merged request values.
            string skyDrivepath = SkyDrivepath;//临时映射地址，为了统一存储文件的位置
            Assembly assembly = AssemblyFactory.GetAssembly("Ixvino.IMR.UpperFile.dll", Server.spath, false);
            //添加文件root根目录
            Type startupType = assembly.GetType("Ixvino.IMR.UpperFile.Startup");

            MethodInfo mapPathMethod = startupType.GetMethod("MapPath");
            object startup = Activator.CreateInstance(startupType);

            // E.g. folder docs gives the virtual path ~/Files/docs, which MapPath resolves against
            // the storage root.
            string resource = mapPathMethod.Invoke(startup, new string[2] { "~/Files/"+folder, skyDrivepath }).ToString();
            if (!Directory.Exists(resource))
            {
                Directory.CreateDirectory(resource);
            }
            object fileSystemDriver = assembly.CreateInstance("Ixvino.IMR.UpperFile.FileSystemDriver");
            if (fileSystemDriver == null)
            {
                throw new Exception("对象 Ixvino.IMR.UpperFile.FileSystemDriver 为 null");
            }
            object deserializeList = assembly.CreateInstance("Ixvino.IMR.UpperFile.DeserlizeList");
            MethodInfo toListMethod = deserializeList.GetType().GetMethod("detoList");
            // When subFolder is given, it is passed with the root directory to detoList and the
            // result is set on list1; otherwise list1 is set to null explicitly.
            if (!string.IsNullOrEmpty(subFolder))
            {
                object subFolderList = toListMethod.Invoke(deserializeList, new object[2] { subFolder, resource });
                fileSystemDriver.GetType().GetProperty("list1").SetValue(fileSystemDriver, subFolderList, null);
            }
            else
            {
                fileSystemDriver.GetType().GetProperty("list1").SetValue(fileSystemDriver, null, null);
            }

            DirectoryInfo info = new DirectoryInfo(resource);
            // The root's public address is Server.url followed by the literal Files path and the
            // folder, e.g. folder docs ends in Files/docs.
            object[] rootArguments = new object[2] { info, Server.url + "IMR/Files/" + folder }; 
            object root = assembly.CreateInstance("Ixvino.IMR.UpperFile.Root");
            MethodInfo rootInit = root.GetType().GetMethod("setroot");
            rootInit.Invoke(root, rootArguments);

            root.GetType().GetProperty("IsReadOnly").SetValue(root, false, null);
            root.GetType().GetProperty("Alias").SetValue(root, "Files", null);
            // 1048576 KB is 1 GiB, since 1048576 / 1024 = 1024 MB.
            root.GetType().GetProperty("MaxUploadSizeInKb").SetValue(root, 1048576d, null);
            // Folder1 is passed as the only locked folder name.
            root.GetType().GetProperty("LockedFolders").SetValue(root, new List<string>(new string[] { "Folder1"}), null);

            MethodInfo addRootMethod = fileSystemDriver.GetType().GetMethod("AddRoot");
            addRootMethod.Invoke(fileSystemDriver, new object[1] { root });//执行文件起始目录添加对象

            object connector = assembly.CreateInstance("Ixvino.IMR.UpperFile.Connector");
            MethodInfo setDriverMethod = connector.GetType().GetMethod("setDriver");//获取了Connector的方法
            setDriverMethod.Invoke(connector, new object[1] { fileSystemDriver });//执行添加目录

            MethodInfo processMethod = connector.GetType().GetMethod("Process");

            // Query values are added first, and form values then overwrite any key present in
            // both, so a form cmd wins over a query cmd.
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            if (request.Query.Count > 0)
            {
                foreach (string key in request.Query.Keys)
                {
                    parameters.Add(key, request.Query[key]);
                }
            }
            if (request.HasFormContentType)
            {
                foreach (string key in request.Form.Keys)
                {
                    parameters[key] = request.Form[key];
                }
            }

            object content;
            // cmd must be present in the query or the form. Without it the dictionary indexer
            // throws KeyNotFoundException before any command runs.
            if (parameters["cmd"] == "upload")
            {
                // Uploads do not go through Process: every form file's name and stream go to
                // ProcessUpload together with target, which must also be present. The streams are
                // disposed once ProcessUpload returns.
                MethodInfo uploadMethod = connector.GetType().GetMethod("ProcessUpload");
                List<IFormFile> files = request.Form.Files.ToList();
                List<Stream> streams = new List<Stream>();
                List<string> fileNames = new List<string>();
                foreach (var file in files)
                {
                    fileNames.Add(file.FileName);
                    streams.Add(file.OpenReadStream());
                }
                content = uploadMethod.Invoke(connector, new object[3] { parameters["target"], streams, fileNames });
                foreach (Stream stream in streams)
                {
                    stream.Dispose();
                }
            }
            else if (parameters["cmd"] == "file")
            {
                content = processMethod.Invoke(connector, new object[1] { parameters });

                // The file command's result is read dynamically, so success, FileName,
                // FileFullName, ContentType and message must exist on it at run time or the
                // runtime binder throws.
                dynamic result = content;

                if (result.success)
                {

                    this.Response.Headers["Content-Disposition"] = new ContentDispositionHeaderValue("attachment")
                    {
                        FileName = result.FileName
                    }.ToString();
                    // On success the file is streamed from its server path as an attachment named
                    // FileName; on failure only message is returned as JSON.
                    return new PhysicalFileResult(result.FileFullName, result.ContentType);
                }
                else
                {
                    content = result.message;
                }
            }
            else
            {
                content = processMethod.Invoke(connector, new object[1] { parameters });
            }

            return new JsonResult(content);

        }

        /// <summary>
        /// 文件管理专用（httpget）
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="subFolder"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [NonAction]
        public ActionResult ConnectorGet(string folder, string subFolder, HttpRequest request)
        {
            string skyDrivepath = SkyDrivepath;//临时映射地址，为了统一存储文件的位置
            Assembly assembly = AssemblyFactory.GetAssembly("Ixvino.IMR.UpperFile.dll", Server.spath, false);
            //添加文件root根目录
            Type startupType = assembly.GetType("Ixvino.IMR.UpperFile.Startup");

            MethodInfo mapPathMethod = startupType.GetMethod("MapPath");
            object startup = Activator.CreateInstance(startupType);

            string resource = mapPathMethod.Invoke(startup, new string[2] { "~/Files/" + folder, skyDrivepath }).ToString();
            if (!Directory.Exists(resource))
            {
                Directory.CreateDirectory(resource);
            }
            object fileSystemDriver = assembly.CreateInstance("Ixvino.IMR.UpperFile.FileSystemDriver");
            if (fileSystemDriver == null)
            {
                throw new Exception("对象 Ixvino.IMR.UpperFile.FileSystemDriver 为 null");
            }
            object deserializeList = assembly.CreateInstance("Ixvino.IMR.UpperFile.DeserlizeList");
            MethodInfo toListMethod = deserializeList.GetType().GetMethod("detoList");
            if (!string.IsNullOrEmpty(subFolder))
            {
                object subFolderList = toListMethod.Invoke(deserializeList, new object[2] { subFolder, resource });
                fileSystemDriver.GetType().GetProperty("list1").SetValue(fileSystemDriver, subFolderList, null);
            }
            else
            {
                fileSystemDriver.GetType().GetProperty("list1").SetValue(fileSystemDriver, null, null);
            }

            DirectoryInfo info = new DirectoryInfo(resource);
            object[] rootArguments = new object[2] { info, Server.url + "IMR/Files/" + folder };
            object root = assembly.CreateInstance("Ixvino.IMR.UpperFile.Root");
            MethodInfo rootInit = root.GetType().GetMethod("setroot");
            rootInit.Invoke(root, rootArguments);

            root.GetType().GetProperty("IsReadOnly").SetValue(root, false, null);
            root.GetType().GetProperty("Alias").SetValue(root, "Files", null);
            root.GetType().GetProperty("MaxUploadSizeInKb").SetValue(root, 1048576d, null);
            root.GetType().GetProperty("LockedFolders").SetValue(root, new List<string>(new string[] { "Folder1" }), null);

            MethodInfo addRootMethod = fileSystemDriver.GetType().GetMethod("AddRoot");
            addRootMethod.Invoke(fileSystemDriver, new object[1] { root });//执行文件起始目录添加对象

            object connector = assembly.CreateInstance("Ixvino.IMR.UpperFile.Connector");
            MethodInfo setDriverMethod = connector.GetType().GetMethod("setDriver");//获取了Connector的方法
            setDriverMethod.Invoke(connector, new object[1] { fileSystemDriver });//执行添加目录

            MethodInfo processMethod = connector.GetType().GetMethod("Process");

            // Unlike the POST variant, only these fourteen query keys are forwarded, and each is
            // always present. An absent key converts to a null string, and repeated values, such
            // as several targets[], are joined with commas.
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("cmd", request.Query["cmd"]);
            parameters.Add("target", request.Query["target"]);
            parameters.Add("init", request.Query["init"]);
            parameters.Add("tree", request.Query["tree"]);
            parameters.Add("_", request.Query["_"]);
            parameters.Add("folder", request.Query["folder"]);
            parameters.Add("subFolder", request.Query["subFolder"]);
            parameters.Add("targets[]", request.Query["targets[]"]);
            parameters.Add("name", request.Query["name"]);
            parameters.Add("content", request.Query["content"]);
            parameters.Add("download", request.Query["download"]);
            parameters.Add("src", request.Query["src"]);
            parameters.Add("dst", request.Query["dst"]);
            parameters.Add("cut", request.Query["cut"]);
            // Every GET command, upload included, goes through Process; cmd file then gets the
            // same download handling as in ConnectorPost.
            object content = processMethod.Invoke(connector, new object[1] { parameters });
            if (parameters["cmd"] == "file")
            {
                dynamic result = content;
                if (result.success)
                {
                    this.Response.Headers["Content-Disposition"] = new ContentDispositionHeaderValue("attachment")
                    {
                        FileName = result.FileName
                    }.ToString();
                    return new PhysicalFileResult(result.FileFullName, result.ContentType);
                }
                content = result.message;
            }
            return new JsonResult(content);
        }

        /// <summary>
        /// 转换相对路径
        /// </summary>
        /// <param name="strUrl"></param>
        /// <returns></returns>
        private string urlConvertor(string strUrl)
        {
            // Removes the working directory from the path and turns backslashes into slashes. E.g.
            // C:\app\Files\a.txt with working directory C:\app becomes /Files/a.txt.
            string path = Directory.GetCurrentDirectory();
            //去除物理根目录部分
            string relativeUrl = strUrl.Replace(path, "");
            //替换反斜杆为斜杆
            relativeUrl = relativeUrl.Replace(@"\", "/");
            return relativeUrl;
        }

        /// <summary>
        /// Builds a backslash-separated path that leads from the directory absolutePath to
        /// relativeTo. E.g. C:\a\b and C:\a\c\d.txt share C: and a, so lastCommonRoot is 1. The
        /// segment b adds one ..\, c is added as a folder and d.txt comes last, giving ..\c\d.txt.
        /// </summary>
        private string RelativePath(string absolutePath, string relativeTo)
        {
            // Only backslashes are split on, so a path written with forward slashes stays one
            // segment.
            string[] absoluteDirectories = absolutePath.Split('\\');
            string[] relativeDirectories = relativeTo.Split('\\');

            //Get the shortest of the two paths 
            int length = absoluteDirectories.Length < relativeDirectories.Length ? absoluteDirectories.Length : relativeDirectories.Length;

            //Use to determine where in the loop we exited 
            int lastCommonRoot = -1;
            int index;

            //Find common root 
            for (index = 0; index < length; index++)
            {
                if (absoluteDirectories[index] == relativeDirectories[index])
                {
                    lastCommonRoot = index;
                }
                else
                {
                    break;
                }
            }

            //If we didn't find a common prefix then throw 
            if (lastCommonRoot == -1)
            {
                // Paths whose first segments differ, such as C: and D:, have no common root and
                // throw.
                throw new ArgumentException("Paths do not have a common base");
            }

            //Build up the relative path 
            StringBuilder relativePath = new StringBuilder();

            //Add on the .. 
            for (index = lastCommonRoot + 1; index < absoluteDirectories.Length; index++)
            {
                // Empty segments, such as the one after a trailing backslash, add no ..\ step.
                if (absoluteDirectories[index].Length > 0)
                {
                    relativePath.Append("..\\");
                }
            }

            //Add on the folders 
            for (index = lastCommonRoot + 1; index < relativeDirectories.Length - 1; index++)
            {
                relativePath.Append(relativeDirectories[index] + "\\");
            }
            // The last segment of relativeTo is appended without a trailing separator.
            relativePath.Append(relativeDirectories[relativeDirectories.Length - 1]);

            return relativePath.ToString();
        }
    }
}
