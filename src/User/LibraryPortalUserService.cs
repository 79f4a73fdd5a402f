/*
 * Extends the identity user service so that each successful password check, by username or by user
 * id, also makes sure the user has a "Wishlist" order group. Both VerifyPasswordAsync overloads
 * run the base check first and return null when it fails. Otherwise they build a request user for
 * the verified id and pass it to CreateDefaultOrderFormForUser. That method creates and saves a
 * new group with three named forms only when no wishlist is found, so repeat logins cost just one
 * lookup.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Business;
using GALREVAN.Identity._2FA;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Business.AspNetUserLogins;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.Business.Services.Results;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities.Enums;

namespace GALREVAN.SLibrary.Business.User
{
    public class LibraryPortalUserService : UserService, IUserService
    {
        private readonly ICartService _cartService;
        private readonly IOrderGroupRepository _orderRepository;
        private readonly IOrderService _orderService;

        public LibraryPortalUserService(IUserRepository userRepository, IUserMapRoleService userMapRoleRepository, IUserAppService userAppService,
            IAspNetUserLoginRepository aspNetUserLoginRepository, ITwoFactorAuthenticationResolver twoFactorAuthenticationResolver, IEnumerable<IUserBeforeSaveInterceptor> userBeforeSaveInterceptors,
            IEnumerable<IUserAfterDeletedInterceptor> userAfterDeletedInterceptors, IEnumerable<IUserAfterSavedInterceptor> userAfterSavedInterceptors,
            IConfiguration configuration, ILogger<UserService> logger, ICartService cartService, IOrderGroupRepository orderRepository,
            IOrderService orderService)
            : base(userRepository, userMapRoleRepository, userAppService, aspNetUserLoginRepository, twoFactorAuthenticationResolver, userBeforeSaveInterceptors, userAfterDeletedInterceptors, userAfterSavedInterceptors, configuration, logger, null)
        {
            _cartService = cartService;
            _orderRepository = orderRepository;
            _orderService = orderService;
        }

        public override async Task<VerifyPasswordResult> VerifyPasswordAsync(Guid applicationId, string username, string password)
        {
            var result = await base.VerifyPasswordAsync(applicationId, username, password);
            var user = result?.IdmUser;

            // A null result, or a result without a user, is returned as null before any wishlist
            // work, so failed checks never create order data.
            if (result is null || user is null)
            {
                return null;
            }
            // The verified user owns the wishlist, and the same request user is passed to the save
            // as the actor.
            var actor = RequestUserUtils.CreateRequestUser(applicationId, user.Id);

            await CreateDefaultOrderFormForUser(applicationId, actor);

            return result;
        }

        /// <summary>
        /// Same flow as the username overload, keyed by user id instead.
        /// </summary>
        public override async Task<VerifyPasswordResult> VerifyPasswordAsync(Guid applicationId, Guid userId, string password)
        {
            var result = await base.VerifyPasswordAsync(applicationId, userId, password);
            var user = result?.IdmUser;

            if (result is null || user is null)
            {
                return null;
            }
            var actor = RequestUserUtils.CreateRequestUser(applicationId, user.Id);

            await CreateDefaultOrderFormForUser(applicationId, actor);

            return result;
        }

        private async Task CreateDefaultOrderFormForUser(Guid applicationId, RequestUser actor)
        {
            // The wishlist is found by application, the "Wishlist" type and the user id as a
            // string. This is the same form stored in CustomerId below.
            var cartId = await _orderRepository.FindCartIdByUserAsync(applicationId, "Wishlist", actor.UserId.ToString());
            if (cartId == null)
            {
                var cartGroupId = Guid.NewGuid();
                // The group's id doubles as its name, and its display name and description both
                // take the user's full name.
                var orderGroup = new OrderGroup
                {
                    ApplicationId = applicationId,
                    Type = "Wishlist",
                    Id = cartGroupId,
                    Name = cartGroupId.ToString(),
                    CustomerId = actor.UserId.ToString(),
                    CustomerName = actor.FullName,
                    StatusEnumObj = OrderStatusEnum.Ongoing,
                    OrderNumber = string.Empty,
                    DisplayName = actor.FullName,
                    Description = actor.FullName
                };

                // Each form is fetched or created by key on the group and then renamed. The
                // null-forgiving operator assumes the result is an OrderForm.
                var favoriteBooks = orderGroup.GetOrCreateFirstForm("favorite") as OrderForm;
                favoriteBooks!.Name = "Sách yêu thích";

                var readingBooks = orderGroup.GetOrCreateFirstForm("reading") as OrderForm;
                readingBooks!.Name = "Sách đang đọc";

                var shareBooks = orderGroup.GetOrCreateFirstForm("share") as OrderForm;
                shareBooks!.Name = "Sách chia sẻ";

                // The form list is set to exactly these three forms, in favorite, reading, share
                // order.
                orderGroup.OrderFormEntities = new List<OrderForm>() { favoriteBooks, readingBooks, shareBooks };

                OrderGroupHelper.FillMissingEntityInfo(applicationId, orderGroup);

                await _orderService.SaveAsync(applicationId, orderGroup, true, actor);
            }
        }
    }
}
