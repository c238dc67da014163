/*
 * Settings for a key-binding dialog: initial binding, keys that clear or confirm, and bindings
 * that cannot be chosen. The record is written out by hand rather than positionally, so only Title
 * and Message reach DialogSettings and its state-change options keep their defaults. Deconstruct
 * gives the same tuple shape a positional record would.
 */
using Vanara.PInvoke;
using KeyBind = TorneTor.Service.KeyBind;

namespace TorneTor.Utils.Dialog;

public record KeyConfigDialogSettings : DialogSettings
{
    /// <summary>
    /// Parameter names match the properties, so `this.` is needed to assign them.
    /// </summary>
    public KeyConfigDialogSettings(string Title, string Message, KeyBind InitialKeyBind, User32.VK[] ClearKeys, User32.VK[] ConfirmKeys, KeyBind[] ForbiddenKeyBinds) : base(Title, Message)
    {
        this.InitialKeyBind = InitialKeyBind;
        this.ClearKeys = ClearKeys;
        this.ConfirmKeys = ConfirmKeys;
        this.ForbiddenKeyBinds = ForbiddenKeyBinds;
    }

    public KeyBind InitialKeyBind { get; init; }
    public User32.VK[] ClearKeys { get; init; }
    public User32.VK[] ConfirmKeys { get; init; }
    public KeyBind[] ForbiddenKeyBinds { get; init; }

    /// <summary>
    /// Output order matches the constructor's parameters, so values deconstruct in construction
    /// order.
    /// </summary>
    public void Deconstruct(out string Title, out string Message, out KeyBind InitialKeyBind, out User32.VK[] ClearKeys, out User32.VK[] ConfirmKeys, out KeyBind[] ForbiddenKeyBinds)
    {
        Title = this.Title;
        Message = this.Message;
        InitialKeyBind = this.InitialKeyBind;
        ClearKeys = this.ClearKeys;
        ConfirmKeys = this.ConfirmKeys;
        ForbiddenKeyBinds = this.ForbiddenKeyBinds;
    }
}
