using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Talrenia.AI.ODataQuery.Models;

namespace Talrenia.AI.ODataQuery.Services;

/// <summary>
/// Loads and manages business rules documents from a directory.
/// Documents are markdown files with optional YAML frontmatter.
/// </summary>
public class BusinessRulesService
{
	private readonly ILogger<BusinessRulesService> _logger;
	private readonly List<BusinessRuleDocument> _documents = new();
	private bool _isLoaded;

	public BusinessRulesService(ILogger<BusinessRulesService> logger)
	{
		_logger = logger;
	}

	/// <summary>
	/// Gets whether business rules have been loaded
	/// </summary>
	public bool IsLoaded => _isLoaded;

	/// <summary>
	/// Gets the number of loaded documents
	/// </summary>
	public int DocumentCount => _documents.Count;

	/// <summary>
	/// Loads all markdown files from the specified directory
	/// </summary>
	public void LoadFromDirectory(string path)
	{
		if (string.IsNullOrWhiteSpace(path))
		{
			_logger.LogDebug("No business rules path configured, skipping load");
			return;
		}

		if (!Directory.Exists(path))
		{
			_logger.LogWarning("Business rules directory not found: {Path}", path);
			return;
		}

		// Clearing happens only once the path is known to exist, so a bad path keeps the earlier
		// documents.
		_documents.Clear();

		foreach (var file in Directory.GetFiles(path, "*.md", SearchOption.AllDirectories))
		{
			try
			{
				var content = File.ReadAllText(file);
				var document = ParseDocument(content, file);
				_documents.Add(document);
				_logger.LogDebug("Loaded business rules: {Title} from {FilePath}", document.Title, file);
			}
			catch (Exception ex)
			{
				// One unreadable or malformed file is logged and skipped; loading goes on with the
				// rest.
				_logger.LogError(ex, "Error loading business rules file: {FilePath}", file);
			}
		}

		// Set even when no files were found, so an empty but existing directory counts as loaded.
		_isLoaded = true;
		_logger.LogInformation("Loaded {Count} business rule documents from {Path}", _documents.Count, path);
	}

	/// <summary>
	/// Gets concatenated summaries of all loaded documents for context injection
	/// </summary>
	public string GetSummaries()
	{
		if (!_isLoaded || _documents.Count == 0)
			return string.Empty;

		var summaries = _documents
			.Where(d => !string.IsNullOrWhiteSpace(d.Summary))
			.Select(d => $"- **{d.Title}**: {d.Summary}");

		if (!summaries.Any())
			return string.Empty;

		return "## Available Business Rules\n\n" + string.Join("\n", summaries) +
			"\n\nUse `search_business_rules` tool to get full details on any topic.";
	}

	/// <summary>
	/// Searches for documents matching the query, sorted by relevance
	/// </summary>
	public List<BusinessRuleDocument> Search(string query)
	{
		if (!_isLoaded || string.IsNullOrWhiteSpace(query))
			return new List<BusinessRuleDocument>();

		var queryLower = query.ToLowerInvariant();
		// Terms split on spaces only; a query of "order,status" stays one term.
		var queryTerms = queryLower.Split(' ', StringSplitOptions.RemoveEmptyEntries);

		// A document matching any single term is returned; ranking then favours documents matching
		// more terms.
		return _documents
			.Where(d => MatchesDocument(d, queryTerms))
			.OrderByDescending(d => ScoreDocument(d, queryTerms))
			.ToList();
	}

	/// <summary>
	/// Gets all loaded documents
	/// </summary>
	public IReadOnlyList<BusinessRuleDocument> GetAllDocuments()
	{
		return _documents.AsReadOnly();
	}

	private static bool MatchesDocument(BusinessRuleDocument doc, string[] queryTerms)
	{
		return queryTerms.Any(term =>
			doc.Title.Contains(term, StringComparison.OrdinalIgnoreCase) ||
			doc.Keywords.Any(k => k.Contains(term, StringComparison.OrdinalIgnoreCase)) ||
			doc.Entities.Any(e => e.Contains(term, StringComparison.OrdinalIgnoreCase)) ||
			doc.Content.Contains(term, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Per term: title 10, exact keyword 8 plus partial 4 (so 12 in all), exact entity 8, content
	/// 1. A term in the title and body gives 11.
	/// </summary>
	private static int ScoreDocument(BusinessRuleDocument doc, string[] queryTerms)
	{
		var score = 0;

		foreach (var term in queryTerms)
		{
			// Title matches are highest priority
			if (doc.Title.Contains(term, StringComparison.OrdinalIgnoreCase))
				score += 10;

			// Exact keyword match
			if (doc.Keywords.Any(k => k.Equals(term, StringComparison.OrdinalIgnoreCase)))
				score += 8;

			// Partial keyword match
			if (doc.Keywords.Any(k => k.Contains(term, StringComparison.OrdinalIgnoreCase)))
				score += 4;

			// Entity match
			if (doc.Entities.Any(e => e.Equals(term, StringComparison.OrdinalIgnoreCase)))
				score += 8;

			// Content match (lower priority)
			if (doc.Content.Contains(term, StringComparison.OrdinalIgnoreCase))
				score += 1;
		}

		return score;
	}

	private BusinessRuleDocument ParseDocument(string content, string filePath)
	{
		var doc = new BusinessRuleDocument { FilePath = filePath, Content = content };

		// Parse YAML frontmatter (starts with ---)
		if (content.StartsWith("---"))
		{
			// The search starts at 3 to skip the opening marker; without a closing "---" the whole
			// file stays as content.
			var endIndex = content.IndexOf("---", 3);
			if (endIndex > 0)
			{
				var frontmatter = content.Substring(3, endIndex - 3);
				ParseFrontmatter(frontmatter, doc);
				doc.Content = content.Substring(endIndex + 3).Trim();
			}
		}

		// Extract title from H1 if not in frontmatter
		if (string.IsNullOrEmpty(doc.Title))
		{
			// Runs on the content after the frontmatter, so a comment in that block is not taken.
			var h1Match = Regex.Match(doc.Content, @"^#\s+(.+)$", RegexOptions.Multiline);
			if (h1Match.Success)
			{
				doc.Title = h1Match.Groups[1].Value.Trim();
			}
			else
			{
				doc.Title = Path.GetFileNameWithoutExtension(filePath);
			}
		}

		// Generate summary from first paragraph if not provided
		if (string.IsNullOrEmpty(doc.Summary) && !string.IsNullOrEmpty(doc.Content))
		{
			doc.Summary = ExtractFirstParagraph(doc.Content);
		}

		return doc;
	}

	private void ParseFrontmatter(string frontmatter, BusinessRuleDocument doc)
	{
		var lines = frontmatter.Split('\n');

		foreach (var line in lines)
		{
			var colonIndex = line.IndexOf(':');
			// Lines without a colon, or starting with one, are not key-value pairs and are
			// skipped.
			if (colonIndex <= 0) continue;

			var key = line.Substring(0, colonIndex).Trim().ToLowerInvariant();
			// Only the first colon splits, so a value may itself hold colons.
			var value = line.Substring(colonIndex + 1).Trim();

			switch (key)
			{
				case "title":
					doc.Title = value;
					break;
				case "summary":
					doc.Summary = value;
					break;
				case "keywords":
					doc.Keywords = ParseCommaSeparatedList(value);
					break;
				case "entities":
					doc.Entities = ParseCommaSeparatedList(value);
					break;
			}
		}
	}

	private static List<string> ParseCommaSeparatedList(string value)
	{
		return value
			.Split(',')
			.Select(s => s.Trim())
			.Where(s => !string.IsNullOrEmpty(s))
			.ToList();
	}

	private static string ExtractFirstParagraph(string content)
	{
		var lines = content.Split('\n');
		var paragraph = new List<string>();
		var started = false;

		foreach (var line in lines)
		{
			var trimmed = line.Trim();

			// Skip empty lines at start
			if (!started && string.IsNullOrEmpty(trimmed))
				continue;

			// Skip headers
			if (trimmed.StartsWith('#'))
				continue;

			// Stop at code block
			if (trimmed.StartsWith("```"))
				break;

			if (!string.IsNullOrEmpty(trimmed))
			{
				started = true;
				paragraph.Add(trimmed);
			}
			else if (started)
			{
				break;
			}
		}

		var summary = string.Join(" ", paragraph);

		// Truncate if too long
		if (summary.Length > 200)
			summary = summary.Substring(0, 197) + "...";

		return summary;
	}
}
