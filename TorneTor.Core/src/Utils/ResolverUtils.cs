/*
 * Each public overload feeds the private SafeGet and passes an empty parameter array when none is
 * given. The generic overloads cast its object result to T.
 */
using log4net;
using Ninject;
using Ninject.Parameters;
using Ninject.Syntax;

namespace TorneTor.Utils
{
    /// <summary>
    /// Resolves from the kernel without throwing: a type the kernel can't resolve gives null.
    /// </summary>
    public static class ResolverUtils
    {
        public static T SafeGet<T>(this IResolutionRoot resolutionRoot)
        {
            return SafeGet<T>(resolutionRoot, Array.Empty<IParameter>());
        }

        public static T SafeGet<T>(this IResolutionRoot resolutionRoot, params IParameter[] parameters)
        {
            return (T)SafeGet(resolutionRoot, typeof(T), parameters);
        }

        public static object SafeGet(this IResolutionRoot resolutionRoot, Type type)
        {
            return SafeGet(resolutionRoot, type, Array.Empty<IParameter>());
        }

        private static object SafeGet(IResolutionRoot resolutionRoot, Type type, IParameter[] parameters)
        {
            // A null root means the kernel is gone (disposed); callers catch exactly this.
            if (resolutionRoot == null)
                throw new ArgumentNullException(nameof(resolutionRoot));

            // A null type is logged and gives null rather than an exception.
            if (type == null)
            {
                _logger.Debug("No type given to resolve.");
                return null;
            }

            try
            {
                // Only ActivationException is caught and turned into null after a warning; an
                // exception of any other type from the resolution reaches the caller.
                return resolutionRoot.Get(type, parameters);
            }
            catch (ActivationException e)
            {
                _logger.Warn($"Failed to resolve '{type.Name}'.", e);
                return null;
            }
        }

        /// <summary>
        /// A static readonly field is initialized before any method of the class reads it, so it
        /// can be declared after the methods.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ResolverUtils));
    }
}
