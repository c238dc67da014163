/*
 * Specializes the enum-flags-to-visibility converter base for UpdateWindowUIState, adding no
 * members.
 */
using TorneTor.Tray.Converter;

namespace TorneTor.Tray.Windows.Update;

internal class UpdateWindowUIStateToVisConverter : EnumFlagsToVisibilityConverter<UpdateWindowUIState>;
