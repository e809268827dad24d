/*
 * Maps only the routes declared by attributes on the controllers; no convention-based routes are
 * added.
 */
using System.Web.Http;

namespace discalculia_api
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();
        }
    }
}
