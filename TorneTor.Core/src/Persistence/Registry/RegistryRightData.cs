using TorneTor.Model.Registry;

namespace TorneTor.Persistence.Registry;
/// <summary>
/// Represents a right structure for a registry.
/// </summary>
public readonly struct RegistryRightData
{
    /// <summary>
    /// The right.
    /// </summary>
    public RegistryRight Right { get; private init; }
    /// <summary>
    /// The target type of share the right applies to.
    /// </summary>
    public RightsShareTargetType ShareType { get; private init; }
    /// <summary>
    /// The target, the <see cref="Right"/> applies to.
    /// </summary>
    public string TargetId { get; private init; }

    /// <summary>
    /// A right for the owner.
    /// </summary>
    /// <param name="userId">The user id.</param>
    public static RegistryRightData Owner(string userId)
    {
        // The owner right is always bound to a user target, never to a group.
        return new RegistryRightData
        {
            TargetId = userId,
            ShareType = RightsShareTargetType.USER,
            Right = RegistryRight.OWNER
        };
    }

    /// <summary>
    /// A right for user with <paramref name="right"/>.
    /// </summary>
    /// <param name="userId">The id of the user.</param>
    /// <param name="right">The right.</param>
    public static RegistryRightData User(string userId, RegistryRight right)
    {
        // The share type is fixed to USER, so the id must be a user id; passing a group id yields
        // a right that targets no existing user.
        return new RegistryRightData
        {
            TargetId = userId,
            ShareType = RightsShareTargetType.USER,
            Right = right
        };
    }

    /// <summary>
    /// A right for a group with <paramref name="right"/>.
    /// </summary>
    /// <param name="groupId">The id of the group.</param>
    /// <param name="right">The right.</param>
    public static RegistryRightData Group(string groupId, RegistryRight right)
    {
        // Same as User but tagged GROUP, so the id is looked up among groups rather than users.
        return new RegistryRightData
        {
            TargetId = groupId,
            ShareType = RightsShareTargetType.GROUP,
            Right = right
        };
    }

    /// <summary>
    /// A right of type <paramref name="right"/> for an arbitrary user or group with the correct <paramref name="targetType"/>.
    /// </summary>
    /// <param name="targetId">The id of the user/group.</param>
    /// <param name="targetType">The type of the right</param>
    /// <param name="right">The right</param>
    public static RegistryRightData Create(string targetId, RightsShareTargetType targetType, RegistryRight right)
    {
        // No check ties the target id to the target type; the caller must pass a matching pair,
        // for example when rebuilding rights from stored rows.
        return new RegistryRightData
        {
            TargetId = targetId,
            ShareType = targetType,
            Right = right
        };
    }
}
