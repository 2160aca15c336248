using Azure;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.AzureOpenAI;
using Microsoft.SemanticKernel.Connectors.OpenAI;

namespace Talrenia.AI.ODataQuery.Services;

/// <summary>
/// Custom exception thrown when Azure OpenAI returns 429 Too Many Requests after all retries are exhausted.
/// </summary>
public class AzureOpenAIRateLimitException : Exception
{
    /// <summary>
    /// The retry-after duration suggested by Azure OpenAI (in seconds).
    /// </summary>
    public int RetryAfterSeconds { get; }
    
    /// <summary>
    /// The number of retry attempts that were made.
    /// </summary>
    public int AttemptsMade { get; }

    /// <summary>
    /// The message and attempt count come from the caller; RetryAfterSeconds holds the server's
    /// suggested wait so callers can surface or honour it.
    /// </summary>
    public AzureOpenAIRateLimitException(string message, int retryAfterSeconds, int attemptsMade, Exception? innerException = null)
        : base(message, innerException)
    {
        RetryAfterSeconds = retryAfterSeconds;
        AttemptsMade = attemptsMade;
    }
}
