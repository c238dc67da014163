using Vanara.PInvoke;
using Windows.Storage;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.CloudFilterAPI.Placeholders;

/// <summary>
/// Encapsulates CI_PLACEHOLDER_INFO_* classes in a slightly more readable way
/// </summary>
public interface IPlaceholder
{
	/// <summary>
	/// Flag set; several states can hold at once, such as IN_SYNC together with PINNED.
	/// </summary>
	PlaceholderState State { get; }

	PlaceholderType Type { get; }

	bool IsHydrated { get; }

	bool IsInSync { get; }

	/// <summary>
	/// Kept apart from IsInSync because a placeholder can carry neither sync flag.
	/// </summary>
	bool IsNotInSync { get; }

	bool IsPinned { get; }

	bool IsPinnedInherit { get; }

	bool IsNotPinned { get; }

	/// <summary>
	/// True when no pin state is set at all, unlike IsNotPinned or IsUnpinned.
	/// </summary>
	bool NoPinState { get; }

	bool IsUnpinned { get; }

	bool IsExcluded { get; }

	string Path { get; }

	Guid Identity { get; }

	bool HasIdentity { get; }

	/// <summary>
	/// Reads the state again from disk; the other properties show the last read values.
	/// </summary>
	void Refresh();

	void Dehydrate();

	void Hydrate();

	/// <summary>
	/// 	Mark file as "pinned". This adds the CF_PIN_STATE_PINNED to the pinning state
	///     <strong>without</strong> removing the previously set state.
	///
	///    In other words, set the pinning state to CF_PIN_STATE_PINNED | CF_PIN_STATE_INHERIT (if the later was set before).
	///    Use Pin(CF_PIN_STATE_PINNED) if you want to set the pinning state to only pinned.
	/// </summary>
	void Pin(CF_SET_PIN_FLAGS flags = CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_NONE);

	/// <summary>
	///    Mark file as "pinned (inherited from parent)".  This adds the CF_PIN_STATE_PINNED & CF_PIN_STATE_INHERIT to the pinning state without removing the
	///    previously set state.
	///    In other words, set the pinning state to CF_PIN_STATE_INHERIT (if the CF_PIN_STATE_INHERIT was set before), CF_PIN_STATE_INHERIT if not.
	/// </summary>
	void PinInherited(CF_SET_PIN_FLAGS flags = CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_NONE);

	/// <summary>
	/// Marks the placeholder unpinned, which may dehydrate it; use UnpinNoDehydrate to keep the
	/// content local.
	/// </summary>
	void Unpin(CF_SET_PIN_FLAGS flags = CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_NONE);

	/// <summary>
	/// Returns the pin state to unspecified instead of unpinned.
	/// </summary>
	void ResetPin();

	void UnpinNoDehydrate(CF_SET_PIN_FLAGS flags = CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_NONE);

	void SetInSync();

	void SetNotInSync();

	/// <summary>
	/// Marks the placeholder so the client no longer syncs it.
	/// </summary>
	void Ignore();

	/// <summary>
	/// Turns the placeholder back into a plain local file.
	/// </summary>
	void Revert();

	/// <summary>
	/// Update a placeholder with the specified identity. If the placeholder
	/// already has an identity, it is overwritten. If the update fails, the
	/// state of the placeholder is unchanged.
	/// </summary>
	void Update(string identity);

	/// <remarks>Use this method when you need to update a placeholder's identity and/or mark a placeholder as being in-sync or not-in-sync (CF_UPDATE_FLAG_MARK_IN_SYNC/CF_UPDATE_FLAG_CLEAR_IN_SYNC).</remarks>
	void Update(CF_UPDATE_FLAGS updateFlags);

	/// <remarks>Use this method when you need to update a placeholder's identity and/or mark a placeholder as being in-sync or not-in-sync (CF_UPDATE_FLAG_MARK_IN_SYNC/CF_UPDATE_FLAG_CLEAR_IN_SYNC).</remarks>
	void Update(long fileSize, CF_UPDATE_FLAGS updateFlags);

	/// <remarks>
	/// 	Unfortunately, the second Update param is necessary to trigger FInfoChangeCallback.
	///     Yeah IIRC, MS unfortunately has this undocumented "feature" in there that OnUpdatePlaceholders
	///     will not be triggered as long as the time stamps of the placeholder does not change...
	/// </remarks>
	void Update(Vanara.PInvoke.Kernel32.FILE_BASIC_INFO fileInfo, CF_UPDATE_FLAGS updateFlags);

	/// <remarks>
	/// 	Unfortunately, the second Update param is necessary to trigger FInfoChangeCallback.
	///     Yeah IIRC, MS unfortunately has this undocumented "feature" in there that OnUpdatePlaceholders
	///     will not be triggered as long as the time stamps of the placeholder does not change...
	/// </remarks>
	void Update(long fileSize, Vanara.PInvoke.Kernel32.FILE_BASIC_INFO fileInfo, CF_UPDATE_FLAGS updateFlags);

	/// <remarks>Use this method when you need to clear a placeholder identity. Call Dehydrate() afterwards to dehydrate the placeholder and to make SyncRoot state caching update.</remarks>
	void ClearIdentity();
}
