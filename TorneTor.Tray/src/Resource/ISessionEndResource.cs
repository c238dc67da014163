/*
 * Starting a session-end operation yields a disposable handle that exposes a hidden window and a
 * way to delay the session end.
 */
using System;
using System.Windows;

namespace TorneTor.Tray.Resource
{
    public interface ISessionEndOperation : IDisposable
    {
        Window HiddenSessionEndWindow { get; }

        void DelaySessionEnd();
    }

    public interface ISessionEndResource
    {
        ISessionEndOperation BeginSessionEndOperation();
    }
}
