// Stand-in for GenerativeAI: GenerativeModel hands each generation call to Google.GenAI (the served
// Gemini client) and gives back its answer in this library's types.
using GenerativeAI.Types;
using G = Google.GenAI.Types;

namespace GenerativeAI
{
    public class GenerativeModel
    {
        private readonly Google.GenAI.Client _client;
        private readonly GenerationConfig? _config;
        private readonly string? _systemInstruction;

        /// <summary>
        /// The safetySettings argument is ignored in this stub, so no safety settings reach the
        /// request. GenerativeAI's model, by contrast, sends the given safety settings with each
        /// generation call.
        /// </summary>
        public GenerativeModel(string apiKey, string model, GenerationConfig? config = null,
            ICollection<object>? safetySettings = null, string? systemInstruction = null, HttpClient? httpClient = null)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("Falta la API Key.", nameof(apiKey));
            Model = model ?? throw new ArgumentNullException(nameof(model));
            _config = config;
            _systemInstruction = systemInstruction;
            // Google.GenAI keeps its own connection; the HttpClient of the original library has no place there.
            _client = new Google.GenAI.Client(apiKey: apiKey);
        }

        public string Model { get; }

        public async Task<GenerateContentResponse> GenerateContentAsync(GenerateContentRequest request, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            var settings = request.GenerationConfig ?? _config;
            var config = new G.GenerateContentConfig();
            if (request.SystemInstruction is not null)
                config.SystemInstruction = ToGoogle(request.SystemInstruction);
            else if (!string.IsNullOrWhiteSpace(_systemInstruction))
                config.SystemInstruction = new G.Content { Parts = new List<G.Part> { new() { Text = _systemInstruction } } };
            if (settings is not null)
            {
                config.Temperature = settings.Temperature;
                config.TopP = settings.TopP;
                config.TopK = settings.TopK;
                config.MaxOutputTokens = settings.MaxOutputTokens;
                config.ResponseMimeType = settings.ResponseMimeType;
                if (settings.ThinkingConfig is not null)
                    config.ThinkingConfig = new G.ThinkingConfig
                    {
                        ThinkingBudget = settings.ThinkingConfig.ThinkingBudget,
                        IncludeThoughts = settings.ThinkingConfig.IncludeThoughts
                    };
            }
            var contents = request.Contents.Select(ToGoogle).ToList();
            var response = await _client.Models.GenerateContentAsync(Model, contents, config, cancellationToken).ConfigureAwait(false);
            return FromGoogle(response);
        }

        private static G.Content ToGoogle(Content content) => new()
        {
            Role = content.Role,
            Parts = content.Parts.Select(p => new G.Part
            {
                Text = p.Text,
                InlineData = p.InlineData is null ? null : new G.Blob
                {
                    MimeType = p.InlineData.MimeType,
                    Data = string.IsNullOrEmpty(p.InlineData.Data) ? Array.Empty<byte>() : Convert.FromBase64String(p.InlineData.Data)
                }
            }).ToList()
        };

        private static GenerateContentResponse FromGoogle(G.GenerateContentResponse response) => new()
        {
            Candidates = response.Candidates?.Select(c => new Candidate
            {
                FinishReason = c.FinishReason is null ? null : Parse<FinishReason>(c.FinishReason.ToString()),
                Content = c.Content is null ? null : new Content
                {
                    Role = c.Content.Role,
                    Parts = (c.Content.Parts ?? new List<G.Part>()).Select(p => new Part
                    {
                        Text = p.Text,
                        Thought = p.Thought,
                        InlineData = p.InlineData is null ? null : new Blob
                        {
                            MimeType = p.InlineData.MimeType,
                            Data = p.InlineData.Data is null ? null : Convert.ToBase64String(p.InlineData.Data)
                        }
                    }).ToList()
                }
            }).ToArray(),
            PromptFeedback = response.PromptFeedback is null ? null : new PromptFeedback
            {
                BlockReason = response.PromptFeedback.BlockReason is null ? null : Parse<BlockReason>(response.PromptFeedback.BlockReason.ToString())
            }
        };

        /// <summary>Matches Google.GenAI's reason names ("MAX_TOKENS", "MaxTokens") to this library's values; an unknown one is OTHER or unspecified.</summary>
        private static T Parse<T>(string? name) where T : struct, Enum
        {
            var key = (name ?? string.Empty).Replace("_", string.Empty);
            foreach (var value in Enum.GetValues<T>())
                if (string.Equals(value.ToString().Replace("_", string.Empty), key, StringComparison.OrdinalIgnoreCase))
                    return value;
            return Enum.TryParse<T>("OTHER", out var other) ? other : default;
        }
    }
}
