using FuzzySharp;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Shared search-matching evaluator for customers (by identifier), enhanced with Fuzzy Matching.
    /// </summary>
    internal sealed class ClientSearchMatcher
    {
        private readonly string _search;
        private readonly string _lowerSearch;

        /// <summary>
        /// A null search is kept as null and makes Matches return true for every customer.
        /// </summary>
        public ClientSearchMatcher(string search)
        {
            _search = search;
            _lowerSearch = search?.ToLower() ?? string.Empty;
        }

        public bool Matches(string razonSocial, string documento, string email)
        {
            if (string.IsNullOrWhiteSpace(_search))
            {
                return true;
            }

            // Linear rule: Base /ilike/ search
            if (razonSocial?.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                documento?.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                email?.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Non-linear robustness addition: Fuzzy search ratio check
            if (razonSocial != null)
            {
                // Only the name gets the fuzzy pass. Document and email need a literal substring.
                int fuzzyRatio = Fuzz.PartialRatio(razonSocial.ToLower(), _lowerSearch);
                // PartialRatio scores 0 to 100. The score must exceed 80, so exactly 80 is
                // rejected.
                return fuzzyRatio > 80; // Threshold for typo lenience
            }

            return false;
        }
    }
}
