/*
 * Answers help-desk queries from an article corpus shipped inside the assembly as gzip-compressed
 * JSON. Construction loads and validates the corpus, keeps only valid articles, and builds a
 * vocabulary from their keywords and titles. Search normalizes the query to lowercase, accent-free
 * text and splits it into tokens, dropping stopwords and short words. It scores each article by
 * phrase, adjacent-pair and per-token matches in keywords, title and content, and keeps articles
 * with both enough evidence and enough score. Tokens match loosely: equal, sharing a five-letter
 * prefix, or an o-ending form paired with an -ar/-er/-ir infinitive. CoversAllQueryDomainTerms
 * uses the same vocabulary to test one article against a query.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace sistemaStock.Services;

/// <summary>
/// Busca localmente en un corpus de soporte embebido.
/// La red nunca forma parte del camino de respuesta del Help Desk.
/// </summary>
public sealed class LocalSupportKnowledgeService : ISupportKnowledgeService
{
    /// <summary>
    /// The lowest score an article can have and still be returned by Search.
    /// </summary>
    public const int MinimumMatchScore = 10;
    public const int HighConfidenceScore = 30;

    /// <summary>
    /// Looked up first by this exact name; LoadEmbeddedArticles falls back to any resource ending
    /// in the same file suffix.
    /// </summary>
    private const string EmbeddedResourceName = "sistemaStock.Assets.Knowledge.prirato-support.generated.bin";
    private const int SupportedCorpusSchemaVersion = 1;
    /// <summary>
    /// Cap on the decompressed JSON text, enforced chunk by chunk in ReadBoundedText.
    /// </summary>
    private const int MaxCorpusJsonCharacters = 5_000_000;

    /// <summary>
    /// These are compared with tokens that are already normalized, so entries are lowercase and
    /// accent-free; words of two letters or fewer are dropped anyway.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "a", "al", "con", "de", "del", "el", "la", "las", "lo", "los", "un", "una", "y", "en",
        "para", "por", "que", "como", "donde", "cuando", "tengo", "hay", "quiero", "puedo",
        "me", "mi", "se", "si", "sobre",
    };

    private readonly IReadOnlyList<Models.SupportKnowledgeArticle> _articles;
    /// <summary>
    /// Distinct tokens from every kept article's keywords and title. A query token related to any
    /// of them counts as a domain term.
    /// </summary>
    private readonly IReadOnlyList<string> _vocabulario;

    /// <summary>
    /// Failure to find, read or validate the embedded corpus is logged and yields a service with no
    /// articles, not an exception.
    /// </summary>
    public LocalSupportKnowledgeService()
        : this(LoadEmbeddedArticles())
    {
    }

    internal LocalSupportKnowledgeService(IEnumerable<Models.SupportKnowledgeArticle> articles)
    {
        // Invalid articles are dropped one by one here, unlike LoadCompressedArticles, which
        // rejects the whole corpus if any article is invalid.
        _articles = (articles ?? throw new ArgumentNullException(nameof(articles))).Where(IsValidArticle).ToList();
        _vocabulario = _articles.SelectMany(article => Tokenize(Normalize(string.Join(" ", article.Keywords) + " " + article.Title))).Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Unlike the parameterless constructor, stream errors, oversized text and malformed JSON
    /// propagate to the caller.
    /// </summary>
    internal LocalSupportKnowledgeService(Stream compressedResource)
        : this(LoadCompressedArticles(compressedResource ?? throw new ArgumentNullException(nameof(compressedResource))))
    {
    }

    public bool IsAvailable => _articles.Count > 0;

    internal IReadOnlyList<Models.SupportKnowledgeArticle> Articles => _articles;

    public IReadOnlyList<Models.SupportKnowledgeMatch> Search(string query, int maxResults = 3)
    {
        if (!IsAvailable || string.IsNullOrWhiteSpace(query) || maxResults <= 0)
        {
            return Array.Empty<Models.SupportKnowledgeMatch>();
        }

        var normalizedQuery = Normalize(query);
        var queryTokens = Tokenize(normalizedQuery);
        // A query made only of stopwords or of words with two letters or fewer leaves no tokens.
        if (queryTokens.Count == 0)
        {
            return Array.Empty<Models.SupportKnowledgeMatch>();
        }

        var matches = new List<Models.SupportKnowledgeMatch>();
        // Only query tokens related to the vocabulary count toward the all-matched bonus and the
        // coverage thresholds; if none are, every token is used. Per-token scoring below still
        // covers all query tokens.
        var domainQueryTokens = queryTokens.Where(token => ContainsRelatedToken(_vocabulario, token)).ToArray();
        var queryTermsForMatching = domainQueryTokens.Length > 0 ? domainQueryTokens : queryTokens;
        foreach (var article in _articles)
        {
            var normalizedTitle = Normalize(article.Title);
            var normalizedKeywords = Normalize(string.Join(" ", article.Keywords));
            var normalizedContent = Normalize(article.Content);
            var reasons = new List<string>();
            var score = 0;

            // The whole normalized query is matched as a substring: keywords give 100, otherwise
            // the title gives 80, never both.
            if (normalizedKeywords.Contains(normalizedQuery, StringComparison.Ordinal))
            {
                score += 100;
                reasons.Add("keyword_phrase");
            }
            else if (normalizedTitle.Contains(normalizedQuery, StringComparison.Ordinal))
            {
                score += 80;
                reasons.Add("title_phrase");
            }

            var keywordTokens = Tokenize(normalizedKeywords);
            var titleTokens = Tokenize(normalizedTitle);
            var contentTokens = Tokenize(normalizedContent);

            // Any adjacent pair of query tokens found adjacently, in the same order, in the
            // keywords adds 60; in the title it adds 25.
            if (ContainsRelatedSequence(TokenizePreservingOrder(normalizedKeywords), queryTokens))
            {
                score += 60;
                reasons.Add("keyword_sequence");
            }

            if (ContainsRelatedSequence(TokenizePreservingOrder(normalizedTitle), queryTokens))
            {
                score += 25;
                reasons.Add("title_sequence");
            }

            var keywordMatches = 0;
            var titleMatches = 0;
            var contentMatches = 0;
            var keywordMatchedTerms = new HashSet<string>(StringComparer.Ordinal);
            var titleMatchedTerms = new HashSet<string>(StringComparer.Ordinal);
            // A token can score in all three fields at once: keywords 25, title 15, content 4.
            foreach (var token in queryTokens)
            {
                var matched = false;
                if (ContainsRelatedToken(keywordTokens, token))
                {
                    score += 25;
                    keywordMatches++;
                    keywordMatchedTerms.Add(token);
                    matched = true;
                }

                if (ContainsRelatedToken(titleTokens, token))
                {
                    score += 15;
                    titleMatches++;
                    titleMatchedTerms.Add(token);
                    matched = true;
                }

                if (ContainsRelatedToken(contentTokens, token))
                {
                    score += 4;
                    contentMatches++;
                    matched = true;
                }

                if (matched)
                {
                    reasons.Add(token);
                }
            }

            // Bonus when the keyword match count, or else the title count, equals the number of
            // matching terms. Example: two domain tokens, both in the keywords but not adjacent
            // there, give 25 + 25 + 25 = 75.
            if (keywordMatches == queryTermsForMatching.Count)
            {
                score += 25;
            }
            else if (titleMatches == queryTermsForMatching.Count)
            {
                score += 18;
            }

            if (score == 0 && contentMatches >= 2)
            {
                score = MinimumMatchScore;
            }

            var matchedTerms = new HashSet<string>(keywordMatchedTerms, StringComparer.Ordinal);
            matchedTerms.UnionWith(titleMatchedTerms);
            // For queries of up to two terms, one distinct keyword-or-title hit is enough; longer
            // queries need two.
            var requiredSpecificTerms = queryTermsForMatching.Count <= 2 ? 1 : 2;
            var exactCoverage = matchedTerms.Count >= requiredSpecificTerms;
            var phraseMatch = reasons.Contains("keyword_phrase", StringComparer.Ordinal) ||
                reasons.Contains("title_phrase", StringComparer.Ordinal);
            var sequenceMatch = reasons.Contains("keyword_sequence", StringComparer.Ordinal) ||
                reasons.Contains("title_sequence", StringComparer.Ordinal);
            // Content needs at least half the terms, rounded up, and never fewer than two; for
            // example, five terms need three content matches.
            var contentCoverage = contentMatches >= Math.Max(2, (queryTermsForMatching.Count + 1) / 2);

            // An article needs some kind of evidence and at least MinimumMatchScore. The matched
            // tokens and the phrase or sequence markers are returned as reasons.
            if ((phraseMatch || sequenceMatch || exactCoverage || contentCoverage) &&
                score >= MinimumMatchScore)
            {
                matches.Add(new Models.SupportKnowledgeMatch(
                    article,
                    score,
                    reasons.Distinct(StringComparer.Ordinal).ToArray()));
            }
        }

        // Highest score first, ties broken by title ignoring case, then cut to maxResults.
        return matches
            .OrderByDescending(match => match.Score)
            .ThenBy(match => match.Article.Title, StringComparer.OrdinalIgnoreCase)
            .Take(maxResults)
            .ToList();
    }

    public bool CoversAllQueryDomainTerms(string query, Models.SupportKnowledgeArticle article)
    {
        if (article is null)
        {
            return false;
        }

        // A null or blank query normalizes to empty and returns false, as does a query with no
        // domain terms.
        var domainQueryTokens = Tokenize(Normalize(query))
            .Where(token => ContainsRelatedToken(_vocabulario, token))
            .ToArray();
        if (domainQueryTokens.Length == 0)
        {
            return false;
        }

        var articleTokens = Tokenize(Normalize(string.Join(" ", article.Keywords) + " " + article.Title));
        // True only if every domain term relates to some keyword or title token of the article;
        // content is not consulted.
        return domainQueryTokens.All(token => ContainsRelatedToken(articleTokens, token));
    }

    /// <summary>
    /// Decomposes to FormD and drops combining marks to strip accents, then lowercases letters and
    /// digits. Each run of other characters collapses into one space, with none at either end.
    /// Example: "¿Cómo  facturar?" becomes "como facturar". Null or blank input gives an empty
    /// string.
    /// </summary>
    internal static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var decomposed = value.Trim().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        var previousWasSpace = false;

        foreach (var character in decomposed)
        {
            if (char.GetUnicodeCategory(character) is UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(character))
            {
                if (previousWasSpace && builder.Length > 0)
                {
                    builder.Append(' ');
                }

                builder.Append(char.ToLowerInvariant(character));
                previousWasSpace = false;
            }
            else if (builder.Length > 0)
            {
                previousWasSpace = true;
            }
        }

        return builder.ToString();
    }

    private static IReadOnlyList<string> Tokenize(string normalizedText)
    {
        // Distinct keeps the first occurrence of each token, so the tokens stay in text order.
        return TokenizePreservingOrder(normalizedText).Distinct(StringComparer.Ordinal).ToArray();
    }

    private static IReadOnlyList<string> TokenizePreservingOrder(string normalizedText)
    {
        // Keeps duplicates and order for sequence matching, and drops stopwords and tokens of two
        // characters or fewer.
        return normalizedText
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(token => token.Length > 2 && !StopWords.Contains(token))
            .ToArray();
    }

    private static bool ContainsRelatedToken(IReadOnlyList<string> fieldTokens, string queryToken)
    {
        foreach (var fieldToken in fieldTokens)
        {
            // Example: "factura" and "facturacion" relate through the shared prefix "factu"; words
            // under five letters must match exactly unless the infinitive rule applies.
            if (string.Equals(fieldToken, queryToken, StringComparison.Ordinal) ||
                (fieldToken.Length >= 5 && queryToken.Length >= 5 &&
                 string.Equals(fieldToken[..5], queryToken[..5], StringComparison.Ordinal)) ||
                LooksLikeInfinitiveRelation(fieldToken, queryToken) ||
                LooksLikeInfinitiveRelation(queryToken, fieldToken))
            {
                return true;
            }
        }

        return false;
    }

    private static bool LooksLikeInfinitiveRelation(
        string infinitiveCandidate,
        string conjugatedCandidate)
    {
        // Example: for "cargo" and "cargar", the stem "carg" starts "cargar", which ends in "ar",
        // so they relate even though their five-letter prefixes differ.
        if (infinitiveCandidate.Length < 5 ||
            conjugatedCandidate.Length < 4 ||
            conjugatedCandidate[^1] != 'o')
        {
            return false;
        }

        var conjugatedStem = conjugatedCandidate[..^1];
        return infinitiveCandidate.StartsWith(conjugatedStem, StringComparison.Ordinal) &&
               (infinitiveCandidate.EndsWith("ar", StringComparison.Ordinal) ||
                infinitiveCandidate.EndsWith("er", StringComparison.Ordinal) ||
                infinitiveCandidate.EndsWith("ir", StringComparison.Ordinal));
    }

    private static bool ContainsRelatedSequence(
        IReadOnlyList<string> fieldTokens,
        IReadOnlyList<string> queryTokens)
    {
        // Every adjacent query pair is tested against every adjacent field pair with the same
        // loose token match. Cost grows with the product of both lengths, and fewer than two
        // tokens on either side gives false.
        if (fieldTokens.Count < 2 || queryTokens.Count < 2)
        {
            return false;
        }

        for (var queryIndex = 0; queryIndex < queryTokens.Count - 1; queryIndex++)
        {
            for (var fieldIndex = 0; fieldIndex < fieldTokens.Count - 1; fieldIndex++)
            {
                if (ContainsRelatedToken(new[] { fieldTokens[fieldIndex] }, queryTokens[queryIndex]) &&
                    ContainsRelatedToken(new[] { fieldTokens[fieldIndex + 1] }, queryTokens[queryIndex + 1]))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool IsValidArticle(Models.SupportKnowledgeArticle article)
    {
        // Requires an Id, title, content and at least one keyword. The source path must sit under
        // the support folder prefix, contain no "..", and not be the one excluded sales file.
        return article is not null &&
               !string.IsNullOrWhiteSpace(article.Id) &&
               !string.IsNullOrWhiteSpace(article.Title) &&
               !string.IsNullOrWhiteSpace(article.Content) &&
               article.Keywords is { Count: > 0 } &&
               !string.IsNullOrWhiteSpace(article.SourcePath) &&
               article.SourcePath.StartsWith("knowledge/06-soporte-sistema/", StringComparison.OrdinalIgnoreCase) &&
               !article.SourcePath.Contains("..", StringComparison.Ordinal) &&
               !article.SourcePath.EndsWith("ventas/seguimiento-demos-vencidas.md", StringComparison.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<Models.SupportKnowledgeArticle> LoadEmbeddedArticles()
    {
        try
        {
            var assembly = typeof(LocalSupportKnowledgeService).Assembly;
            // Tries the exact name first; if it is absent, the first resource ending in the
            // expected suffix is used.
            var resourceName = assembly.GetManifestResourceStream(EmbeddedResourceName);
            if (resourceName is null)
            {
                var physicalResourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(name => name.EndsWith(
                        ".prirato-support.generated.bin",
                        StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(physicalResourceName))
                {
                    resourceName = assembly.GetManifestResourceStream(physicalResourceName);
                }
            }

            if (resourceName is null)
            {
                Helpers.AppLog.Advertencia("Soporte", "CorpusLocal", "No se encontró el corpus local embebido de soporte.", resultado: "NO_DISPONIBLE");
                return Array.Empty<Models.SupportKnowledgeArticle>();
            }

            using var resource = resourceName;
            return LoadCompressedArticles(resource);
        }
        catch (Exception exception)
        {
            // Any failure, including oversized or malformed JSON, is logged and gives an empty
            // list, so IsAvailable reports false instead of the constructor throwing.
            Helpers.AppLog.Error("Soporte", "CorpusLocal", "No se pudo cargar el corpus local de soporte.", exception, "FALLA");
            return Array.Empty<Models.SupportKnowledgeArticle>();
        }
    }

    private static IReadOnlyList<Models.SupportKnowledgeArticle> LoadCompressedArticles(Stream resource)
    {
        // leaveOpen keeps the caller's stream open; the caller disposes it.
        using var gzip = new GZipStream(resource, CompressionMode.Decompress, leaveOpen: true);
        using var reader = new StreamReader(gzip, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true);
        var corpus = JsonSerializer.Deserialize<Models.SupportKnowledgeCorpus>(
            ReadBoundedText(reader),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        // All or nothing: the schema version must be the supported one, the declared count must
        // equal the list length, every article must be valid, and Ids must be unique ignoring
        // case.
        if (corpus is null ||
            corpus.SchemaVersion != SupportedCorpusSchemaVersion ||
            string.IsNullOrWhiteSpace(corpus.SourceRevision) ||
            corpus.Articles is not { Count: > 0 } ||
            corpus.ArticleCount != corpus.Articles.Count ||
            corpus.Articles.Any(article => !IsValidArticle(article)) ||
            corpus.Articles.Select(article => article.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != corpus.Articles.Count)
        {
            Helpers.AppLog.Advertencia("Soporte", "CorpusLocal", "El corpus local embebido de soporte no supera la validación.", resultado: "INVALIDO");
            return Array.Empty<Models.SupportKnowledgeArticle>();
        }

        return corpus.Articles.ToList();
    }

    private static string ReadBoundedText(TextReader reader)
    {
        var builder = new StringBuilder();
        var buffer = new char[8192];
        int charactersRead;

        while ((charactersRead = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Rejects the text once the held text plus this chunk would exceed the cap, so exactly
            // 5,000,000 characters is allowed. Example: 4,995,000 held plus 8,192 just read fails.
            if (builder.Length > MaxCorpusJsonCharacters - charactersRead)
            {
                throw new InvalidDataException("El corpus local embebido supera el tamaño máximo permitido.");
            }

            builder.Append(buffer, 0, charactersRead);
        }

        return builder.ToString();
    }
}
