/*
 * Uses a named mutex from the constants resource to tell whether this process is the first
 * instance. TryCreateNew returns false while this object still holds a mutex from an earlier call,
 * and false when another holder already owns it. It returns true when this process gains
 * ownership, and also when creating the mutex throws, so that failure never blocks start-up.
 * Release gives up, disposes and forgets the held mutex, and must run before another TryCreateNew
 * can succeed.
 */
using TorneTor.Resource.Settings;
using log4net;
using System;
using System.Threading;
using Vanara.PInvoke;

namespace TorneTor.Tray.Resource
{
    internal class AppMutexResource : IAppMutexResource
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(AppMutexResource));

        private readonly IConstantsResource _constantsResource;
        private Mutex _mutex;

        public AppMutexResource(IConstantsResource constantsResource)
        {
            _constantsResource = constantsResource;
        }

        public bool TryCreateNew()
        {
            string mutexName = _constantsResource.MutexName;
            try
            {
                if (_mutex != null)
                {
                    _logger.Warn("Call Release before trying to create another mutex");
                    return false;
                }

                _mutex = new Mutex(true, mutexName, out bool isGranted);
                _logger.Debug($"Acquiring mutex name '{mutexName}' successful: {isGranted}");
                if (!isGranted)
                {
                    // An unowned mutex is dropped straight away, so _mutex stays null and a later
                    // Release is a no-op.
                    _mutex.Dispose();
                    _mutex = null;
                }
                return isGranted;
            }
            catch (Exception e)
            {
                Win32Error errorCode = Win32Error.GetLastError();
                _logger.Error($"Failed to create mutex '{mutexName}' ({errorCode})", e);
                // no mutex, but we won't prevent the start
                return true;
            }
        }

        public void Release()
        {
            if (_mutex == null)
            {
                return;
            }

            _mutex.ReleaseMutex();
            _mutex.Dispose();
            _mutex = null;
        }
    }
}
