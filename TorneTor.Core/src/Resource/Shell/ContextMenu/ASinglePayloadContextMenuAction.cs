/*
 * Runs a context menu action against one payload item. Availability checks the stored payload with
 * the per-item test first, and runs the general test only if that passes. The per-item test
 * defaults to true here (the multi variant defaults to false), so a subclass that does not
 * override it depends on the general test alone.
 */
using TorneTor.Utils.Entry;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Shell.ContextMenu {
    public abstract class ASinglePayloadContextMenuAction<T> : APayloadContextMenuAction<T> {

        protected ASinglePayloadContextMenuAction() : base(MenuActionType.SINGLE) {

        }

        public override async Task<bool> IsAvailableAsync(CancellationToken cToken) {
            if (!await TestAvailableForPayloadAsync(_payload, cToken)) {
                return false;
            }
            return await TestAvailableGeneralAsync(cToken);
        }

        /// <summary>
        /// Checks if the action is available for the entry registered in <see cref="APayloadContextMenuAction{T}.Payload"/>.
        /// </summary>
        /// <param name="cToken"></param>
        /// <returns></returns>
        protected virtual Task<bool> TestAvailableForPayloadAsync(T payload, CancellationToken cToken) {
            return Task.FromResult(true);
        }
    }
}
