/*
 * Migration to version 21 that adds an index on Registry.UserId, skipped if the index already
 * exists.
 */
namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(21)]
    public class V21AddRegistryUserIdIndex : DbUpdate
    {
        public override void Run()
        {
            RunSql("CREATE INDEX IF NOT EXISTS RegistryUserIdIndex\r\n" +
                   "ON Registry(UserId);");
        }
    }
}
