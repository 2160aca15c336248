/*
 * Bundles what one natural-language query needs: the Semantic Kernel instance, the query text, the
 * DbContext to query, whether a count is wanted, and a cancellation token.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;
using TypeGen.Core.Generator;
using Talrenia.AI.ODataQuery.Models;

namespace Talrenia.AI.ODataQuery.Services;

public class UnifiedQueryRequest<TDbContext> where TDbContext : DbContext
{
	public required Microsoft.SemanticKernel.Kernel Kernel { get; set; }
	public required string NaturalLanguageQuery { get; set; }
	public required TDbContext DbContext { get; set; }
	public bool IncludeCount { get; set; }
	public CancellationToken CancellationToken { get; set; }
}
