using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Genetic.Family.CLM3D
{
    /// <summary>
    /// The local bridge: the controllers of this assembly on {controller}/{action}; the actions
    /// return Json(JObject), which the Newtonsoft.Json formatter writes.
    /// </summary>
    public class Startup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers().AddNewtonsoftJson();
        }

        public void Configure(IApplicationBuilder app)
        {
            app.UseRouting();
            app.UseEndpoints(endpoints => endpoints.MapControllerRoute("default", "{controller}/{action}"));
        }
    }
}
