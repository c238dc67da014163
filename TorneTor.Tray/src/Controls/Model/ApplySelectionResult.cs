/*
 * Immutable result of applying a selection: whether the operation succeeded and whether any
 * tenants were affected, both set only through the constructor.
 */
namespace TorneTor.Tray.Controls.Model
{
    public readonly struct ApplySelectionResult
    {
        public ApplySelectionResult(bool operationSuccessful, bool anyTenantsAffected)
        {
            OperationSuccessful = operationSuccessful;
            AnyTenantsAffected = anyTenantsAffected;
        }

        public bool OperationSuccessful { get; }

        public bool AnyTenantsAffected { get; }
    }
}
