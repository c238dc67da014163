/*
 * Base type for context-menu actions. Callers ask IsAvailableAsync, IsEnabledAsync and
 * TooltipTextAsync, then call ExecuteAsync. The public query methods forward to protected virtual
 * hooks, which by default report available, enabled and no tooltip, so a subclass overrides only
 * the checks it needs.
 */
using TorneTor.Notification;
using log4net;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Shell.ContextMenu
{
    public abstract class AContextMenuAction
    {
        private ILog _logger;
        /// <summary>
        /// The logger is created on first use and named after the runtime subclass, not this base
        /// type.
        /// </summary>
        protected ILog Logger => _logger ?? (_logger = LogManager.GetLogger(GetType()));

        public MenuActionType Type { get; }

        protected AContextMenuAction(MenuActionType type)
        {
            Type = type;
        }

        /// <summary>
        /// Subclasses that pass no type get MenuActionType.ACTION.
        /// </summary>
        protected AContextMenuAction() : this(MenuActionType.ACTION)
        {
        }

        public virtual Task<bool> IsAvailableAsync(CancellationToken cToken)
        {
            return TestAvailableGeneralAsync(cToken);
        }

        public Task<bool> IsEnabledAsync(CancellationToken cToken)
        {
            return TestEnabledAsync(cToken);
        }

        public Task<string> TooltipTextAsync(CancellationToken cToken)
        {
            return GetTooltipTextAsync(cToken);
        }

        public abstract Task<bool> ExecuteAsync(CancellationToken cToken);

        protected virtual Task<bool> TestAvailableGeneralAsync(CancellationToken cToken)
        {
            return Task.FromResult(true);
        }

        protected virtual Task<bool> TestEnabledAsync(CancellationToken cToken)
        {
            return Task.FromResult(true);
        }

        protected virtual Task<string> GetTooltipTextAsync(CancellationToken cToken)
        {
            return Task.FromResult<string>(null);
        }
    }
}
