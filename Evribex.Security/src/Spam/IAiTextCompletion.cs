/*
 * Text-completion provider for spam handling, exposing its tier options, cloud consent flag and
 * usage snapshot alongside the async completion call.
 */
namespace Evribex.Security.Spam;

public interface IAiTextCompletion
{
    AiProviderTierOptions Provider { get; }

    bool CloudConsent { get; }

    AiUsageSnapshot GetUsage();

    Task<AiCompletion> CompleteAsync(AiCompletionRequest request, CancellationToken ct = default);
}
