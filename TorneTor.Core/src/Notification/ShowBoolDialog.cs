/*
 * Delegate types for callbacks that answer a yes/no question about one path or a set of paths.
 */
using System.Collections.Generic;

namespace TorneTor.Notification;

public delegate bool ShowBoolDialogForPath(string filePath);

public delegate bool ShowPermanentDeleteConfirmation(IEnumerable<string> paths);
