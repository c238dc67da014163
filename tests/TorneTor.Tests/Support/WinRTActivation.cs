namespace TorneTor.Tests.Support;

/// <summary>
/// WinRT's activation (combase) exists only on Windows. Without a handler, each failed activation
/// leaves a half-made WinRT module whose finalizer calls combase again and ends the test process;
/// this handler, set when the test assembly loads, makes every activation fail at once, so the
/// engine's WinRT calls throw (PlatformNotSupportedException) where they are made, as the other
/// Windows APIs do here.
/// </summary>
internal static class WinRTActivation
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void FailWithoutWindows()
    {
        WinRT.ActivationFactory.ActivationHandler = (typeName, iid) =>
            throw new PlatformNotSupportedException($"WinRT activation of {typeName} needs Windows.");
    }
}
