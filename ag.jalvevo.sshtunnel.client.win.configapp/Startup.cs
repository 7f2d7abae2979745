using Microsoft.AspNetCore.Builder;

namespace ag.jalvevo.sshtunnel.client.win.configapp
{
    /// <summary>
    /// The services are registered by the service program; this serves MVC, Config/Index by default.
    /// </summary>
    public class Startup
    {
        public void Configure(IApplicationBuilder app)
        {
            app.UseMvc(routes => routes.MapRoute("default", "{controller=Config}/{action=Index}"));
        }
    }
}
