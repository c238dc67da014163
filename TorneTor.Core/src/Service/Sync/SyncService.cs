/*
 * Groups the sync components into one composite service built with Constants.SyncServicesInterval
 * and the uncaught-exception resource; the five injected components below make up its component
 * list, covering user deletion, file-system events, timeline dispatch, uploads and database
 * housekeeping.
 */
using TorneTor.Config;
using TorneTor.Persistence.Tenant;
using TorneTor.Resource.ErrorHandling;
using TorneTor.Service.FileSystem;
using TorneTor.Service.Upload;
using Ninject;

namespace TorneTor.Service.Sync
{
    public class SyncService : CompositeService
    {
        [Inject]
        public SyncService(
            IUncaughtExceptionResource uncaughtExceptionResource,
            DeleteUserService deleteUserService,
            IUploadService uploadService,
            IFileSystemEventConsumerService fileSystemEventConsumer,
            ITimelineDispatcherService timelineDispatcherService,
            DbHouseKeeper dbHouseKeeper)
            :base(uncaughtExceptionResource, Constants.SyncServicesInterval)
        {
            Components =
            [
                deleteUserService,
                fileSystemEventConsumer,
                timelineDispatcherService,
                uploadService,
                dbHouseKeeper
            ];
        }
    }
}
