// Stand-in for the GALREVAN BaseContact platform module (not the real one): its registration.
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.BaseService.DB;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.BaseContact
{
    public static class ResPartnerStandInExtensions
    {
        /// <summary>IResPartnerService over BaseServiceDbContext (registered here too, without a provider).</summary>
        public static IServiceCollection AddResPartnerStandIn(this IServiceCollection services)
        {
            services.AddDbContext<BaseServiceDbContext>();
            services.AddScoped<IResPartnerService, ResPartnerService>();
            return services;
        }
    }
}
