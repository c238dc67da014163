/*
 * Casts an ExitCode value to the int it holds.
 */
namespace TorneTor.Utils;

public static class ExitCodeExtensions
{
    public static int GetCode(this ExitCode exitCode)
    {
        return (int)exitCode;
    }
}
