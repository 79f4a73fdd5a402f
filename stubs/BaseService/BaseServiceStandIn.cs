// Stand-in for the GALREVAN BaseService platform module (not the real one): its registration.
using GALREVAN.BaseService.Business.Sequence;
using GALREVAN.BaseService.DB;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.BaseService
{
    public static class BaseServiceStandInExtensions
    {
        /// <summary>BaseServiceDbContext (no provider: the host gives it one) and ISequenceService.</summary>
        public static IServiceCollection AddBaseServiceStandIn(this IServiceCollection services)
        {
            services.AddDbContext<BaseServiceDbContext>();
            services.AddScoped<ISequenceService, SequenceService>();
            return services;
        }
    }
}
