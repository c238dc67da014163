/*
 * Groups the user status service and the user settings service under one composite service,
 * constructed with the guest role check interval constant and the uncaught exception resource.
 */
using TorneTor.Config;
using TorneTor.Resource.ErrorHandling;
using Ninject;

namespace TorneTor.Service.User
{
    public class UserSyncService : CompositeService
    {
        [Inject]
        public UserSyncService(UserStatusService userStatusService, UserSettingsService tenantSettingsService, IUncaughtExceptionResource uncaughtExceptionResource) :
            base(uncaughtExceptionResource, Constants.GuestRoleCheckInterval)
        {
            Components =
            [
                userStatusService,
                tenantSettingsService
            ];
        }
    }
}
