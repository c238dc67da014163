/*
 * Runs one context menu action over an array of selected items, which the base class stores as its
 * payload. The action is available only if at least one item passes the per-item test, and then
 * the general test as well. Execution tests each item again and runs the per-item ExecuteAsync
 * overload only for the items that pass, then combines their results into one. If a subclass does
 * not override the per-item test, it returns false, so the action is never available and every
 * item is skipped.
 */
using TorneTor.Utils.Entry;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Shell.ContextMenu {
    public abstract class AMultiPayloadContextMenuAction<T> : APayloadContextMenuAction<T[]> {

        protected AMultiPayloadContextMenuAction() : base(MenuActionType.MULTI) {

        }

        /// <summary>
        /// Stops at the first item that passes, so the general test runs at most once; an empty
        /// array yields false.
        /// </summary>
        public override async Task<bool> IsAvailableAsync(CancellationToken cToken) {
            bool availableForAny = false;
            foreach (T entry in _payload) {
                if (await TestAvailableForPayloadAsync(entry, cToken)) {
                    availableForAny = true;
                    break;
                }
            }
            if (!availableForAny) {
                return false;
            }
            return await TestAvailableGeneralAsync(cToken);
        }

        protected override async Task<ExecutionResult> ExecuteAsync(T[] payload, CancellationToken cToken) {
            try {
                if (payload.Length == 0) {
                    return ExecutionResult.OK;
                }
                // Starts as FAILED, so one success makes the whole run OK: FAILED, OK, FAILED
                // gives OK, while all FAILED or all skipped gives FAILED.
                ExecutionResult result = ExecutionResult.FAILED;
                foreach (T entry in payload) {
                    if (await TestAvailableForPayloadAsync(entry, cToken)) {
                        switch (await ExecuteAsync(entry, cToken)) {
                            case ExecutionResult.OK:
                                result = ExecutionResult.OK;
                                break;
                            case ExecutionResult.CANCELLED:
                                // A cancelled item ends the loop at once; the remaining items are
                                // not run.
                                return ExecutionResult.CANCELLED;
                        }
                    }
                }
                return result;
            } catch (OperationCanceledException) {
                return ExecutionResult.CANCELLED;
            }
        }

        /// <summary>
        /// Called for each payload.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="cToken"></param>
        /// <returns></returns>
        protected abstract Task<ExecutionResult> ExecuteAsync(T payload, CancellationToken cToken);

        /// <summary>
        /// Checks if the action is available for the entry registered in <see cref="APayloadContextMenuAction{T}.Payload"/>.
        /// </summary>
        /// <param name="cToken"></param>
        /// <returns></returns>
        protected virtual Task<bool> TestAvailableForPayloadAsync(T payload, CancellationToken cToken) {
            return Task.FromResult(false);
        }

        /// <summary>
        /// False for a null payload, because the lifted comparison with null is false, and false
        /// for exactly one item.
        /// </summary>
        protected bool IsMultiselect => _payload?.Length > 1;
    }
}
