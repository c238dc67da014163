/*
 * Groups placeholder create infos so they can be passed to the Cloud Files API as a single native
 * CF_PLACEHOLDER_CREATE_INFO array, disposed together, and listed by relative name and flags for
 * logging.
 */
using System;
using System.Linq;
using Vanara.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.CloudFilterAPI.Placeholders;

public sealed record PlaceholderCreateInfos(PlaceholderCreateInfo[] CreateInfos) : IDisposable
{
    private readonly PlaceholderCreateInfo[] createInfos = CreateInfos;

    private CF_PLACEHOLDER_CREATE_INFO[] cldInfos;

    public PlaceholderCreateInfo[] CreateInfos { get => createInfos; init => createInfos = value; }

    public int Length => CreateInfos?.Length ?? 0;

    /// <summary>
    /// The native array is built on first read and then cached, so later changes to the elements
    /// are not picked up; a null or empty source gives an empty array.
    /// </summary>
    public CF_PLACEHOLDER_CREATE_INFO[] CldInfos => cldInfos ??= CreateInfos?.Length > 0 ? CreateInfos.Select(o => o.CldApiInfo).ToArray() : [];

    public void Dispose()
    {
        // A null array is treated as empty, and null entries are skipped.
        foreach (var o in CreateInfos ?? [])
            o?.Dispose();
    }

    public override string ToString()
        => Length > 0
            ? "- " + string.Join("\n- ", CreateInfos.Select(o => $"'{Utils.Obfuscator.Path(o.CldApiInfo.RelativeFileName)}' (flags: {o.CldApiInfo.Flags})"))
            : string.Empty;
}
