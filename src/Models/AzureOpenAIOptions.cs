namespace Talrenia.AI.ODataQuery.Models;

public class AzureOpenAIOptions
{
    /// <summary>
    /// Name of the configuration section these options bind to; the property defaults below apply
    /// when a key is absent.
    /// </summary>
    public const string SectionName = "AzureOpenAI";

    public string Endpoint { get; set; } = string.Empty;

    public string? ApiKey { get; set; }

    public string DeploymentName { get; set; } = string.Empty;

    /// <summary>
    /// Use managed identity instead of API key.
    /// </summary>
    public bool UseManagedIdentity { get; set; } = false;

    public int MaxTokens { get; set; } = 4096;
    public double Temperature { get; set; } = 0.1;
    public int MaxRetries { get; set; } = 2;
    public int TimeoutSeconds { get; set; } = 90;

    /// <summary>
    /// When true, data source information (metadata, schemas, relationships, commands)
    /// is delivered through tool calls instead of the system prompt.
    ///
    /// DEFAULT: true
    /// </summary>
    public bool UseToolBasedSchemaDiscovery { get; set; } = true;
}
