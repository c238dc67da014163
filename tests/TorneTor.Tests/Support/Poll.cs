namespace TorneTor.Tests.Support;

public static class Poll
{
    /// <summary>
    /// Polls <paramref name="condition"/> (the engine works in the background) until it holds or
    /// the time is up; returns its last answer.
    /// </summary>
    public static async Task<bool> UntilAsync(Func<Task<bool>> condition, int timeoutMs = 15000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < end)
        {
            if (await condition())
            {
                return true;
            }
            await Task.Delay(50);
        }
        return await condition();
    }

    public static Task<bool> UntilAsync(Func<bool> condition, int timeoutMs = 15000)
    {
        return UntilAsync(() => Task.FromResult(condition()), timeoutMs);
    }
}
