/*
 * At application start, runs WebApiConfig.Register on the global Web API configuration, so
 * attribute routes are active before any request.
 */
using System.Web.Http;

namespace discalculia_api
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
