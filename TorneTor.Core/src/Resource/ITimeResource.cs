/*
 * Exposes the current UTC time as a property, so callers read the clock through an interface.
 */
using System;

namespace TorneTor.Resource;

public interface ITimeResource
{
    public DateTime UtcNow { get; }
}
