/*
 * Migration to version 20 that clears bit 21 from Status in every Registry row where that bit is
 * set.
 */
namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(20)]
    public class V20RemoveHydratingStatusFromRegistry : DbUpdate
    {
        public const int V19_HYDRATING_REGISTRY_STATUS = (1 << 21);

        public override void Run()
        {
            // Example: Status 2097153, which is bit 21 plus 1, becomes 1.
            RunSql(
                $"UPDATE Registry\r\n" +
                $"SET\r\n" +
                $"	Status = Status & ~{V19_HYDRATING_REGISTRY_STATUS}\r\n" +
                $"		WHERE (Status & {V19_HYDRATING_REGISTRY_STATUS}) <> 0;");
        }
    }
}
