/*
 * Converts drive-type constant strings to localized display messages and back again. Matching is
 * exact and case-sensitive. Any unrecognised input is logged as an error and maps to the network
 * type.
 */
using TorneTor.Localization;
using log4net;

namespace TorneTor.Utils;

public static class DriveTypeUtils
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof(DriveTypeUtils));

    public static string ConstantToMessage(string constant)
    {
        // Equals is called on the literal, so a null constant returns false here instead of
        // throwing, and the method falls through to the default.
        if ("network".Equals(constant)) return Messages.DriveTypeNetwork;
        if ("fixedDrive".Equals(constant)) return Messages.DriveTypeFixed;
        if ("removableDrive".Equals(constant)) return Messages.DriveTypeRemovable;

        _logger.ErrorFormat("Got unknown Constant ('{0}') for drive type. Returning {1} as default.", constant,
            Messages.DriveTypeNetwork);
        return Messages.DriveTypeNetwork;
    }

    public static string MessageToConstant(string message)
    {
        if (Messages.DriveTypeNetwork.Equals(message)) return "network";
        if (Messages.DriveTypeFixed.Equals(message)) return "fixedDrive";
        if (Messages.DriveTypeRemovable.Equals(message)) return "removableDrive";
        _logger.ErrorFormat("Got unknown message ('{0}') for drive type. Returning {1} as default  constant.", message,
            "network");
        return "network";
    }
}
