// Stand-in for the GALREVAN OrderService platform module (not the real one): its EF Core context on the shared database.
using GALREVAN.OrderService.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.OrderService.DB
{
    /// <summary>
    /// Order groups, forms, lines, addresses and payments, in the tables BaseOrders,
    /// BaseOrderForms, BaseOrderLineItems, BaseOrderAddresses and BaseOrderPayments (mapped by
    /// the entities' annotations, so another context mapping the same entities gets the same
    /// tables). Registered without a provider: the host chooses it.
    /// </summary>
    public class OrderServiceDbContext : DbContext
    {
        public OrderServiceDbContext(DbContextOptions<OrderServiceDbContext> options) : base(options)
        {
        }

        public DbSet<BaseOrderEntity> BaseOrders => Set<BaseOrderEntity>();
        public DbSet<BaseOrderFormEntity> BaseOrderForms => Set<BaseOrderFormEntity>();
        public DbSet<BaseOrderLineItemEntity> BaseOrderLineItems => Set<BaseOrderLineItemEntity>();
        public DbSet<BaseOrderAddressEntity> BaseOrderAddresses => Set<BaseOrderAddressEntity>();
        public DbSet<BaseOrderPaymentEntity> BaseOrderPayments => Set<BaseOrderPaymentEntity>();
    }
}
