// Stand-in for the GALREVAN Identity platform module (not the real one): registration and the token validation the host shares.
using System.Security.Cryptography;
using System.Text;
using GALREVAN.Framework.ApiUtils.Authentication.AuthConfigs;
using GALREVAN.Identity._2FA;
using GALREVAN.Identity.Authentication;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Business.AspNetUserLogins;
using GALREVAN.Identity.Business.Authentication;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.Configs;
using GALREVAN.Identity.DB;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.IdentityModel.Tokens;

namespace GALREVAN.Identity.Authentication.Extensions
{
    /// <summary>
    /// Configuration: "AuthenticationSettings" (JwtKey, required to issue or validate a token;
    /// Issuer; Audience; TokenLifetimeMinutes; RememberMeTokenLifetimeMinutes) and "AppSettings"
    /// (ApplicationId, ApplicationName).
    /// </summary>
    public static class IdentityStandIn
    {
        /// <summary>
        /// The Identity services: users, logins, roles, rights, the user service, claims, tokens,
        /// the e-mail builder and the base SignInManager. Each is added only when none is
        /// registered yet, so the product's own (UserValidatorService, SignInManagerOverride …)
        /// win whichever is registered first. The sign-in also needs the ApplicationMng stand-in
        /// (IApplicationService).
        /// </summary>
        public static IServiceCollection AddIdentityStandIn(this IServiceCollection services)
        {
            services.AddHttpContextAccessor();
            services.AddDbContext<IdentityStandInDbContext>();
            services.TryAddSingleton(sp => Settings(sp.GetRequiredService<IConfiguration>()));
            services.TryAddSingleton(sp => sp.GetRequiredService<IConfiguration>().GetSection(AppSettings.SectionName).Get<AppSettings>() ?? new AppSettings());
            services.TryAddScoped<IUserRepository, UserRepository>();
            services.TryAddScoped<IUserMapRoleService, UserMapRoleService>();
            services.TryAddScoped<IAspNetUserLoginRepository, AspNetUserLoginRepository>();
            services.TryAddScoped<IUserAppService, UserAppService>();
            services.TryAddScoped<IRoleService, RoleService>();
            services.TryAddScoped<IRightService, RightService>();
            services.TryAddScoped<ITwoFactorAuthenticationResolver, TotpTwoFactorAuthenticationResolver>();
            services.TryAddScoped<IUserService, UserService>();
            services.TryAddScoped<IUserClaimsProvider, UserClaimsProvider>();
            services.TryAddScoped<IUserTokenProvider, JwtUserTokenProvider>();
            services.TryAddScoped<IAuthenticationResponseService, AuthenticationResponseService>();
            services.TryAddScoped<IIdentityEmailBuilder, PhysicalStorageIdentityEmailBuilder>();
            services.TryAddScoped<SignInManager>();
            return services;
        }

        /// <summary>What a token of the stand-in is validated with: its key, issuer, audience and lifetime.</summary>
        public static TokenValidationParameters TokenValidationParameters(IConfiguration configuration)
        {
            var settings = Settings(configuration);
            return new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = SigningKey(settings),
                ValidateIssuer = true,
                ValidIssuer = settings.Issuer,
                ValidateAudience = true,
                ValidAudience = settings.Audience,
                ValidateLifetime = true,
                ClockSkew = TimeSpan.FromMinutes(1),
                NameClaimType = IdentityClaimTypes.UserName,
                RoleClaimType = IdentityClaimTypes.Role,
            };
        }

        /// <summary>
        /// For AddJwtBearer: the parameters above, and the claims kept under the names they were
        /// issued with ("sub", "sid", "role" …), which IUserClaimsProvider and the session check read.
        /// </summary>
        public static void ConfigureJwtBearer(JwtBearerOptions options, IConfiguration configuration)
        {
            options.MapInboundClaims = false;
            options.TokenValidationParameters = TokenValidationParameters(configuration);
        }

        internal static AuthenticationSettings Settings(IConfiguration configuration) =>
            configuration.GetSection(AuthenticationSettings.SectionName).Get<AuthenticationSettings>() ?? new AuthenticationSettings();

        internal static SecurityKey SigningKey(AuthenticationSettings settings)
        {
            if (string.IsNullOrEmpty(settings.JwtKey))
                throw new InvalidOperationException("AuthenticationSettings:JwtKey is not set.");
            return new SymmetricSecurityKey(SHA256.HashData(Encoding.UTF8.GetBytes(settings.JwtKey)));
        }
    }
}
