// Stand-in for the issue tracker that loads the app (web.config names it): only the members that src/ calls.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Script.Serialization;
using System.Web.WebPages.Razor;
using Countersoft.Gemini.Commons.Dto;
using Countersoft.Gemini.Commons.Entity;
using Countersoft.Gemini.Extensibility.Apps;
using Countersoft.Gemini.Infrastructure.Apps;
using NHibernate.Cfg.ConfigurationSchema;

namespace Countersoft.Gemini.Extensibility.Apps
{
    public enum AppTypeEnum { Admin }

    public class AppTypeAttribute : Attribute { public AppTypeAttribute(AppTypeEnum type) { } }
    public class AppRequiresConfigScreenAttribute : Attribute { public AppRequiresConfigScreenAttribute(bool value) { } }
    public class AppAuthorAttribute : Attribute { public AppAuthorAttribute(string value) { } }
    public class AppNameAttribute : Attribute { public AppNameAttribute(string value) { } }
    public class AppDescriptionAttribute : Attribute { public AppDescriptionAttribute(string value) { } }
    public class AppControlGuidAttribute : Attribute { public AppControlGuidAttribute(string value) { } }
    public class AppGuidAttribute : Attribute { public AppGuidAttribute(string value) { } }
    public class AppKeyAttribute : Attribute { public AppKeyAttribute(string value) { } }

    public class WidgetMarkup
    {
        public string Html { get; set; }
        public string ViewPath { get; }
        public object Model { get; }
        public WidgetMarkup() { }
        public WidgetMarkup(string viewPath, object model) { ViewPath = viewPath; Model = model; }
    }

    public class WidgetResult
    {
        public bool Success { get; set; }
        public WidgetMarkup Markup { get; set; } = new WidgetMarkup();
    }
}

namespace Countersoft.Gemini.Commons.Dto
{
    public class IssueDto { }
}

namespace Countersoft.Gemini.Commons.Entity
{
    public class Project
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}

namespace Countersoft.Foundation.Commons.Extensions
{
    public static class JsonExtensions
    {
        public static string ToJson(this object value) => new JavaScriptSerializer().Serialize(value);
        public static T FromJson<T>(this string json) => new JavaScriptSerializer().Deserialize<T>(json);
    }
}

namespace Countersoft.Gemini.Infrastructure
{
    public static class ProjectTemplateManager
    {
        public static List<Project> GetAll()
        {
            var configuration = (HibernateConfiguration)ConfigurationManager.GetSection("hibernate-configuration");
            var templates = new List<Project>();
            using (var con = new SqlConnection(ConfigurationManager.ConnectionStrings[configuration.SessionFactory.Properties["connection.connection_string_name"]].ConnectionString))
            using (var cmd = new SqlCommand("SELECT templateid, templatename FROM gemini_projecttemplates", con))
            {
                con.Open();
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read()) templates.Add(new Project { Id = Convert.ToInt32(reader[0]), Name = reader.GetString(1) });
            }
            return templates;
        }
    }
}

namespace Countersoft.Gemini.Infrastructure.Apps
{
    public class AppUrlAttribute : Attribute { public AppUrlAttribute(string url) { } }

    public class AppManager
    {
        public static AppManager Instance { get; } = new AppManager();
        public string GetAppUrl(string appGuid, string path) => "~/bin/" + path;
    }

    public abstract class BaseAppController : Controller
    {
        public abstract WidgetResult Show(IssueDto issue = null);
        public abstract WidgetResult Caption(IssueDto issue = null);
        public abstract WidgetResult Configuration();

        string Text<T>() => (string)GetType().CustomAttributes.First(a => a.AttributeType == typeof(T)).ConstructorArguments[0].Value;
        public string AppName => Text<AppNameAttribute>();
        public string AppDescription => Text<AppDescriptionAttribute>();
        public string AppGuid => Text<AppGuidAttribute>();

        protected ActionResult JsonSuccess(object data = null) => Json(new { success = true, data });
        protected ActionResult JsonError(string message) => Json(new { success = false, message });
        protected void LogException(Exception ex) => Console.Error.WriteLine(ex);

        // the host's page of the app
        public ActionResult Index()
        {
            var settings = Configuration().Markup;
            return Content($"<h1>{Caption().Markup.Html}</h1><p>{Show().Markup.Html}</p>"
                + RenderPartialViewToString(this, AppManager.Instance.GetAppUrl(AppGuid, settings.ViewPath), settings.Model));
        }

        protected string RenderPartialViewToString(Controller controller, string viewPath, object model)
        {
            controller.ViewData.Model = model;
            using (var writer = new StringWriter())
            {
                var view = ViewEngines.Engines.FindPartialView(controller.ControllerContext, viewPath).View;
                view.Render(new ViewContext(controller.ControllerContext, view, controller.ViewData, controller.TempData, writer), writer);
                return writer.ToString();
            }
        }
    }
}

namespace Host
{
    public class HostApplication : HttpApplication
    {
        protected void Application_Start()
        {
            ControllerBuilder.Current.SetControllerFactory(new AppControllerFactory());
            RouteTable.Routes.MapRoute("app", "{action}", new { controller = "App", action = "Index" });
        }
    }

    public class AppControllerFactory : DefaultControllerFactory
    {
        /// <summary>
        /// Unlike DefaultControllerFactory, which looks the controller type up by the name taken
        /// from the route, this ignores the name and returns the type named by the "app" setting
        /// for every request, throwing if that type cannot be loaded.
        /// </summary>
        protected override Type GetControllerType(RequestContext context, string name) => Type.GetType(ConfigurationManager.AppSettings["app"], true);
    }

    public class RazorHostFactory : MvcWebRazorHostFactory
    {
        // Razor imports System.Web.Helpers, which Mono lacks; the views use MVC's HTML helpers
        public override WebPageRazorHost CreateHost(string virtualPath, string physicalPath)
        {
            var host = base.CreateHost(virtualPath, physicalPath);
            host.NamespaceImports.Remove("System.Web.Helpers");
            host.NamespaceImports.Add("System.Web.Mvc.Html");
            return host;
        }
    }
}
