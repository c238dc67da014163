/*
 * Loads every user through the database executor and then, one user at a time, asks the user
 * settings resource to refresh that user's tenant settings.
 */
using TorneTor.Config;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.User;
using TorneTor.Resource.Users;
using Ninject;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.User
{
    public class UserSettingsService : ServiceComponent
    {
        private readonly IDbExecutor _dbExecutor;
        private readonly IUserSettingsResource _userSettingsResource;

        [Inject]
        public UserSettingsService(IDbExecutor dbExecutor, IUserSettingsResource userSettingsResource)
        {
            _dbExecutor = dbExecutor;
            _userSettingsResource = userSettingsResource;
        }

        protected override async Task DoWorkAsync(CancellationToken cToken)
        {
            var users = await _dbExecutor.InvokeAsync((IUserPersistence p, CancellationToken token) => p.LoadAllUsersAsync(token), cToken);
            foreach (var user in users)
            {
                // Checked before each user, so a cancelled run stops between updates; an exception
                // from one update also ends the loop for all users after it.
                cToken.ThrowIfCancellationRequested();
                await _userSettingsResource.UpdateUserTenantSettingsAsync(user.Id, cToken);
            }
        }
    }
}
