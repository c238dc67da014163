/*
 * Migration to version 18. It adds a Right column to Registry, fills it from the owned status bit
 * and the file type, clears that bit from Status, and indexes the new column.
 */
using TorneTor.Model.Registry;

namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(18)]
    public class V18IncludeRightsColumnInRegistry : DbUpdate
    {
        /// <summary>
        /// This is bit 4, with value 16.
        /// </summary>
        public const int V18_OWNED_REGISTRY_STATUS = (1 << 4);

        public override void Run()
        {
            RunSql("ALTER TABLE Registry ADD Right INTEGER;");
            // Both CASE expressions read the row's old Status, so clearing the bit cannot change
            // which Right is chosen. Example: Status 20 gives OWNER and becomes Status 4.
            RunSql(
                $"UPDATE Registry\r\n" +
                $"SET\r\n" +
                $"	Right = CASE\r\n" +
                $"		WHEN Status & {V18_OWNED_REGISTRY_STATUS} <> 0 THEN {(int)RegistryRight.OWNER}\r\n" +
                $"		WHEN FileType = {(int)RegistryFileType.Directory} THEN {(int)RegistryRight.VIEWER}\r\n" +
                $"		WHEN FileType = {(int)RegistryFileType.HtmlShortcut} THEN {(int)RegistryRight.OWNER}\r\n" +
                $"		ELSE {(int)RegistryRight.VIEWER}\r\n" +
                $"	END,\r\n" +
                $"	Status = CASE\r\n" +
                $"		WHEN Status & {V18_OWNED_REGISTRY_STATUS} <> 0 THEN Status & ~{V18_OWNED_REGISTRY_STATUS}\r\n" +
                $"		ELSE Status\r\n" +
                $"	END;");

            RunSql("CREATE INDEX IF NOT EXISTS EntryRight ON Registry (Right);");
            RunSql("CREATE INDEX IF NOT EXISTS EntryRightAndPath ON Registry (Right, FilePath);");
        }
    }
}
