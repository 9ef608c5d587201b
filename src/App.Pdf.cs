using Microsoft.Extensions.DependencyInjection;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Services;

namespace PraxismanagerV2
{
    public partial class App
    {
        // pdf: the service that writes every PDF and the XRechnung XML; the view models and
        // windows get it from the container.
        static partial void ConfigurePdfServices(IServiceCollection services)
        {
            services.AddSingleton<IPdfGenerationService, PdfGenerationService>();
        }
    }
}
