// Stand-in for the GALREVAN OrderService platform module (not the real one): its registration.
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.DB;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.OrderService
{
    public static class OrderServiceStandInExtensions
    {
        /// <summary>
        /// OrderServiceDbContext (no provider: the host gives it one) and the order service's
        /// repositories, factories, calculators and services. It needs ICacheService and
        /// ISequenceService (the Framework and BaseService stand-ins); the product registers its
        /// own overrides afterwards.
        /// </summary>
        public static IServiceCollection AddOrderServiceStandIn(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddDbContext<OrderServiceDbContext>();
            services.AddScoped<IOrderGroupRepository, OrderGroupRepository>();
            services.AddScoped<IOrderFormRepository, OrderFormRepository>();
            services.AddScoped<IOrderLineItemRepository, DapperOrderLineItemRepository>();
            services.AddScoped<IOrderAddressRepository, OrderAddressRepository>();
            services.AddScoped<IOrderPaymentRepository, OrderPaymentRepository>();
            services.AddScoped<IOrderGroupFactory, OrderGroupFactory>();
            services.AddScoped<IOrderFormFactory, OrderFormFactory>();
            services.AddScoped<IOrderLineItemFactory, OrderLineItemFactory>();
            services.AddScoped<IOrderAddressFactory, OrderAddressFactory>();
            services.AddScoped<IOrderPaymentFactory, OrderPaymentFactory>();
            services.AddScoped<ILineItemCalculator, DefaultLineItemCalculator>();
            services.AddScoped<ITaxCalculator, DefaultTaxCalculator>();
            services.AddScoped<IOrderFormCalculator, DefaultOrderFormCalculator>();
            services.AddScoped<IOrderStatusCalculator, DefaultOrderStatusCalculator>();
            services.AddScoped<IOrderCalculator, DefaultOrderCalculator>();
            services.AddScoped<IOrderService, Business.OrderService>();
            services.AddScoped<ICartService, CartService>();
            services.AddScoped<IOrderLineItemService, OrderLineItemService>();
            return services;
        }
    }
}
