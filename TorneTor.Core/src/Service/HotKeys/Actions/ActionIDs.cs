/*
 * Fixed GUID-formatted identifiers, one for each hot key action: lock, unlock, lock and open,
 * search selected text, and open search. They are visible only within this assembly.
 */
namespace TorneTor.Service.HotKeys.Actions
{
    internal static class ActionIDs
    {
        public const string LOCK = "D8546C84-FD9E-49AC-B545-D16E7167660A";
        public const string UNLOCK = "F8920573-125F-40BB-A495-710210B0A1A2";
        public const string LOCK_AND_OPEN = "B65925AB-CA91-4D12-91F4-D5AE6D435101";
        public const string SEARCH_SELECTED_TEXT = "2CCE6175-5AE4-420D-8FE3-D05C7936C461";
        public const string OPEN_SEARCH = "7939A264-562C-4843-86F7-963A7D4BA1DD";
    }
}
