/*
 * Internal tab behavior whose Validate call returns whether the tab passes validation.
 */
namespace TorneTor.Tray.Windows.Settings.Behaviors
{
    internal interface ITabValidateBehavior
    {
        bool Validate();
    }
}
