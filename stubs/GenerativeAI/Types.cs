// Stand-in for GenerativeAI (GenerativeAI.Types): the request and response of a content generation call.
namespace GenerativeAI.Types
{
    public class GenerateContentRequest
    {
        public List<Content> Contents { get; set; } = new();

        public Content? SystemInstruction { get; set; }

        public GenerationConfig? GenerationConfig { get; set; }
    }

    public class Content
    {
        /// <summary>"user" or "model".</summary>
        public string? Role { get; set; }

        public List<Part> Parts { get; set; } = new();
    }

    public class Part
    {
        public string? Text { get; set; }

        public Blob? InlineData { get; set; }

        /// <summary>True for a part that holds the model's thinking rather than its answer.</summary>
        public bool? Thought { get; set; }
    }

    public class Blob
    {
        public string? MimeType { get; set; }

        /// <summary>The data, base64-encoded.</summary>
        public string? Data { get; set; }
    }

    public class GenerationConfig
    {
        public double? Temperature { get; set; }

        public double? TopP { get; set; }

        public int? TopK { get; set; }

        public int? MaxOutputTokens { get; set; }

        public string? ResponseMimeType { get; set; }

        public ThinkingConfig? ThinkingConfig { get; set; }
    }

    public class ThinkingConfig
    {
        public int? ThinkingBudget { get; set; }

        public bool? IncludeThoughts { get; set; }
    }

    public class GenerateContentResponse
    {
        public Candidate[]? Candidates { get; set; }

        public PromptFeedback? PromptFeedback { get; set; }

        /// <summary>The answer's text: the text parts of the first candidate, thinking left out.</summary>
        public string? Text
        {
            get
            {
                var parts = Candidates?.FirstOrDefault()?.Content?.Parts;
                if (parts is null) return null;
                var texts = parts.Where(p => p.Thought != true && p.Text is not null).Select(p => p.Text!).ToList();
                return texts.Count == 0 ? null : string.Concat(texts);
            }
        }
    }

    public class Candidate
    {
        public Content? Content { get; set; }

        public FinishReason? FinishReason { get; set; }
    }

    public class PromptFeedback
    {
        public BlockReason? BlockReason { get; set; }
    }

    public enum FinishReason
    {
        FINISH_REASON_UNSPECIFIED,
        STOP,
        MAX_TOKENS,
        SAFETY,
        RECITATION,
        LANGUAGE,
        OTHER,
        BLOCKLIST,
        PROHIBITED_CONTENT,
        SPII,
        MALFORMED_FUNCTION_CALL
    }

    public enum BlockReason
    {
        BLOCK_REASON_UNSPECIFIED,
        SAFETY,
        OTHER,
        BLOCKLIST,
        PROHIBITED_CONTENT
    }
}
