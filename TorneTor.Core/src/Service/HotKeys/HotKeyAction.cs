using System;
using System.Threading;
using System.Threading.Tasks;
using Vanara.PInvoke;

namespace TorneTor.Service.HotKeys
{
    /// <summary>
    /// Implementation of a specific <see cref="GlobalHotKeysService"/> Action.
    /// Meant to be implemented for each action and used only by the <see cref="GlobalHotKeysService"/>.
    /// </summary>
    /// <remarks>
    /// Use with <see cref="HotKeyActionAttribute"/> to declare and configure an action.
    /// It's configuration is then applied before the <see cref="GlobalHotKeysService"/> gets initialized.
    /// The <see cref="Ninject"/> injection works, meaning that any <see cref="HotKeyAction"/> can and should use it,
    /// also during the <see cref="HotKeyActionAttribute"/> declaration.
    /// </remarks>
    internal abstract class HotKeyAction
    {
        /// <summary>
        /// Protected so only derived actions can be constructed, and their dependencies come
        /// through their own constructors.
        /// </summary>
        protected HotKeyAction()
        {
        }

        /// <summary>
        /// Runs synchronously on the caller, so long work here blocks whoever dispatched the
        /// hotkey.
        /// </summary>
        public abstract void Execute();
    }

    /// <summary>
    /// Usage of this attribute is a convenient and clean way of setting up all available hotkeys.
    /// </summary>
    /// <remarks>
    /// Use this Attribute to set up a HotKeyAction. You cannot control the instantiation,
    /// the <see cref="Ninject"/> binder can do it for you.
    /// The id, locale id and default key are required; the default modifiers are optional.
    /// See <see cref="HotKeyAction"/>.
    /// </remarks>
    /// <param name="id">An internal string identifyer for the action</param>
    /// <param name="localeID">
    /// The id of the string in the localization file.
    /// The localization string should contain the description of what
    /// this Action does depending on the value passed in this parameter.
    /// </param>
    /// <param name="defaultKey">The default key for this action</param>
    /// <param name="defaultModifiers">The default modifier for this action. Defaults to no modifier if not passed.</param>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    internal class HotKeyActionAttribute : Attribute
    {
        /// <summary>
        /// With Inherited = false, a subclass of an annotated action does not carry these values
        /// and needs its own attribute.
        /// </summary>
        public string Id { get; }
        public string LocaleID { get; }
        public User32.VK DefaultKey { get; }
        public User32.HotKeyModifiers DefaultModifiers { get; }

        /// <summary>
        /// Values are stored unvalidated. An omitted modifier is the enum's default value.
        /// </summary>
        public HotKeyActionAttribute(string id, string localeID, User32.VK defaultKey, User32.HotKeyModifiers defaultModifiers = default)
        {
            Id = id;
            LocaleID = localeID;
            DefaultKey = defaultKey;
            DefaultModifiers = defaultModifiers;
        }
    }

    /// <summary>
    /// Implementation of a specific <see cref="GlobalHotKeysService"/> asynchronous Action.
    /// Meant to be implemented for each action and used only by the <see cref="GlobalHotKeysService"/>.
    /// </summary>
    /// <remarks>
    /// Use with <see cref="HotKeyActionAttribute"/> to declare and configure an action.
    /// It's configuration is then applied before the <see cref="GlobalHotKeysService"/> gets initialized.
    /// The <see cref="Ninject"/> injection works, meaning that any <see cref="HotKeyAsyncAction"/> can and should use it,
    /// also during the <see cref="HotKeyActionAttribute"/> declaration.
    /// </remarks>
    public abstract class HotKeyAsyncAction
    {
        /// <summary>
        /// Settable so the bound chord can be assigned after construction.
        /// </summary>
        public KeyBind KeyBind { get; set; }
        public abstract Task ExecuteAsync(CancellationToken cToken);
    }
}
