/*
 * Contract for an asynchronous processor that turns an AiDirectorInput into an AiDirectorOutput.
 * Progress and cancellation are optional and default to null and CancellationToken.None.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FBProEditorUI.AIDirector.Contracts
{
    public interface IAiDirector
    {
        Task<AiDirectorOutput> ProcessAsync(
            AiDirectorInput input,
            IProgress<AiDirectorProgress> progress = null,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
