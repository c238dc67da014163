/*
 * Wraps an unhandled exception with a settable flag that marks it handled.
 */
using System;

namespace TorneTor.Tray.Utils
{
    public interface IDispatcherUnhandledExceptionArgs
    {
        bool Handled { get; set; }
        Exception Exception { get; }
    }
}
