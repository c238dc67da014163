/*
 * Migration to version 19. It adds RightShareType and RightTargetId to Registry, fills them for
 * owner rows from the Right column, and indexes the pair.
 */
using TorneTor.Model.Registry;

namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(19)]
    public class V19IncludeRightsMetaDataInRegistry : DbUpdate
    {
        public override void Run()
        {
            RunSql("ALTER TABLE Registry ADD RightShareType INTEGER;");

            RunSql("ALTER TABLE Registry ADD RightTargetId VARCHAR(46);");

            // This reads Right, which V18 adds, so V18 must run first. Non-owner rows get a null
            // target and share type 0.
            RunSql(
                $"UPDATE Registry\r\n" +
                $"SET\r\n" +
                $"	RightTargetId = CASE\r\n" +
                $"		WHEN Right = {(int)RegistryRight.OWNER} THEN UserId\r\n" +
                $"	    ELSE NULL\r\n" +
                $"	END,\r\n" +
                $"	RightShareType = CASE\r\n" +
                $"	    WHEN Right = {(int)RegistryRight.OWNER} THEN {(int)SharePermission.INVALID}\r\n" +
                $"	    ELSE 0\r\n" +
                $"	END;");

            RunSql("CREATE INDEX IF NOT EXISTS EntryRightShareTypeAndTargetId ON Registry (RightShareType, RightTargetId);");
        }
    }
}
