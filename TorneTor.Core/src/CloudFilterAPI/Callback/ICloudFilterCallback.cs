/*
 * Declares a disposable holder of a CF_CALLBACK_REGISTRATION, with Load taking a Ninject
 * resolution root and the sync root path.
 */
using Ninject.Syntax;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.CloudFilterAPI.Callback;

/// <summary>
/// Wrapper for CF_CALLBACK_REGISTRATION
/// </summary>
internal interface ICloudFilterCallback : IDisposable
{
	CF_CALLBACK_REGISTRATION Registration { get; }

	void Load(IResolutionRoot resolutionRoot, string syncRootPath);
}
