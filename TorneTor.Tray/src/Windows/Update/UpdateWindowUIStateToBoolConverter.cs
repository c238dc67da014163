/*
 * Specializes the enum-flags-to-bool converter base for UpdateWindowUIState, adding no members.
 */
using TorneTor.Tray.Converter;

namespace TorneTor.Tray.Windows.Update;

internal class UpdateWindowUIStateToBoolConverter : EnumFlagsToBoolConverter<UpdateWindowUIState>;
