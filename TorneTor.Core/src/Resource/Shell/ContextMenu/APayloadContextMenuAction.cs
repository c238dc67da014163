/*
 * Holds the payload of a context menu action and runs it in three steps: PrepareActionAsync, then
 * the payload ExecuteAsync, then ConcludeActionAsync. Every step reads the stored field, which
 * holds the default of T until LoadPayload runs. The public ExecuteAsync returns true only for an
 * OK result.
 */
using TorneTor.Utils.Entry;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Shell.ContextMenu {
    public abstract class APayloadContextMenuAction<T> : AContextMenuAction {

        protected T _payload;

        public void LoadPayload(T payload) {
            _payload = payload;
        }

        protected APayloadContextMenuAction(MenuActionType type) : base(type) {

        }

        public override async Task<bool> ExecuteAsync(CancellationToken cToken) {
            ExecutionResult result = ExecutionResult.FAILED;
            try {
                // A preparation result other than OK skips execution and returns false. The
                // finally block still passes that result to ConcludeActionAsync, for example
                // CANCELLED from a declined dialog.
                result = await PrepareActionAsync(_payload, cToken);
                if (result != ExecutionResult.OK) {
                    return false;
                }
                result = await ExecuteAsync(_payload, cToken);
            } catch (OperationCanceledException) {
                return false;
            } finally {
                try {
                    // Cancellation while concluding turns the result into CANCELLED, so the method
                    // returns false.
                    await ConcludeActionAsync(result, cToken);
                } catch (OperationCanceledException) {
                    result = ExecutionResult.CANCELLED;
                }
            }
            return result == ExecutionResult.OK;
        }
        /// <summary>
        /// Called before <see cref="ExecuteAsync(CancellationToken)"/> to prepare execution - a change could be obsolete when called.
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="cToken"></param>
        protected virtual Task<ExecutionResult> PrepareActionAsync(T payload, CancellationToken cToken) {
            return Task.FromResult(ExecutionResult.OK);
        }

        protected virtual Task ConcludeActionAsync(ExecutionResult executionResult, CancellationToken cToken) {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called by <see cref="ExecuteAsync(CancellationToken)"/> after preparing execution.
        /// </summary>
        /// <param name="cToken"></param>
        /// <returns>the result of the execution</returns>
        protected abstract Task<ExecutionResult> ExecuteAsync(T payload, CancellationToken cToken);

        protected enum ExecutionResult {
            OK,
            FAILED,
            CANCELLED
        }
    }
}
