/*
 * Marks a class, but not its subclasses, with the context-menu action type given to the
 * constructor.
 */
using System;

namespace TorneTor.Resource.Shell.ContextMenu;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class ContextMenuActionAttribute : Attribute
{
    public ContextMenuActionType ActionType { get; }

    public ContextMenuActionAttribute(ContextMenuActionType actionType)
    {
        ActionType = actionType;
    }
}
