/*
 * Builds a UnifiedQueryAgentService for a given DbContext type by taking its schema builder,
 * scripting service, business rules service, allowlist options and logger from the service
 * provider.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Talrenia.AI.ODataQuery.Models;
using Talrenia.AI.ODataQuery.Scripting;

namespace Talrenia.AI.ODataQuery.Services;

public class UnifiedQueryAgentServiceFactory<TDbContext> : IUnifiedQueryAgentServiceFactory
	where TDbContext : DbContext
{
	/// <summary>
	/// Returned as object through the non-generic interface. GetRequiredService throws if any
	/// dependency is unregistered, and the provider itself is also passed to the service.
	/// </summary>
	public object Create(IServiceProvider serviceProvider)
	{
		var schemaBuilder = serviceProvider.GetRequiredService<EntitySchemaBuilderService>();
		var scriptingService = serviceProvider.GetRequiredService<CSharpScriptingService>();
		var businessRulesService = serviceProvider.GetRequiredService<BusinessRulesService>();
		var allowlistOptions = serviceProvider.GetRequiredService<IOptions<QueryAllowlistOptions>>();
		var logger = serviceProvider.GetRequiredService<ILogger<UnifiedQueryAgentService<TDbContext>>>();

		return new UnifiedQueryAgentService<TDbContext>(
			serviceProvider,
			schemaBuilder,
			scriptingService,
			businessRulesService,
			allowlistOptions,
			logger);
	}
}
