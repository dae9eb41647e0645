/*
 * Works out which cloud signing endpoint and API base address the app uses, and classifies
 * endpoint strings as local, production or testing. The testing endpoint comes from a user, then
 * machine, then process environment variable, and falls back to a built-in default. It is
 * normalised to scheme, authority and path. Base URIs are taken from a sign endpoint's scheme and
 * authority. The build's update channel picks testing or production.
 * NormalizeProductionSignEndpoint rewrites legacy production values onto the canonical HTTPS host.
 */
namespace sistemaStock.Helpers
{
    public static class CloudApiEndpointHelper
    {
        public const string ProductionCloudSignEndpoint = "https://api.stockcloud.example/api/v1/sign";
        public const string ProductionCloudApiBaseUrl = "https://api.stockcloud.example";
        private const string DefaultTestingCloudSignEndpoint = "https://staging-api.stockcloud.example/api/v1/sign";
        private const string LegacyTestingCloudSignEndpoint = "http://203.0.113.10:3002/api/v1/sign";
        private const string StagingDomainCloudSignEndpoint = "https://staging-api.stockcloud.example/api/v1/sign";
        private const string LegacyProductionHost = "203.0.113.10";
        private const int LegacyProductionPort = 3001;
        private const string TestingEndpointEnvName = "PRIRATO_CLOUD_TESTING_SIGN_ENDPOINT";
        private const string EnvSelectorName = "PRIRATO_SHOW_CLOUD_ENV_SELECTOR";

        /// <summary>
        /// A blank host is treated as local, the same as the loopback names.
        /// </summary>
        public static bool IsLocalHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return true;
            }

            string normalized = host.Trim();
            return normalized.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals("::1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first scope holding a non-blank value decides, even if that value is not a
        /// recognised boolean: a user value "maybe" gives false and the machine value is never
        /// read.
        /// </summary>
        public static bool IsCloudEnvironmentSelectorEnabled()
        {
            string userFlag = Environment.GetEnvironmentVariable(EnvSelectorName, EnvironmentVariableTarget.User);
            if (!string.IsNullOrWhiteSpace(userFlag))
            {
                return ParseBool(userFlag, false);
            }

            string machineFlag = Environment.GetEnvironmentVariable(EnvSelectorName, EnvironmentVariableTarget.Machine);
            if (!string.IsNullOrWhiteSpace(machineFlag))
            {
                return ParseBool(machineFlag, false);
            }

            string processFlag = Environment.GetEnvironmentVariable(EnvSelectorName);
            return !string.IsNullOrWhiteSpace(processFlag) && ParseBool(processFlag, false);
        }

        public static string GetTestingCloudSignEndpoint()
        {
            // Reads the override on every call, so a change to the variable takes effect without a
            // restart of this class.
            return ResolveTestingCloudSignEndpoint(GetEndpointOverrideFromEnvironment());
        }

        internal static string ResolveTestingCloudSignEndpoint(string endpointOverride)
        {
            return NormalizeSignEndpoint(endpointOverride, DefaultTestingCloudSignEndpoint);
        }

        public static Uri GetTestingCloudBaseUri()
        {
            string endpoint = GetTestingCloudSignEndpoint();
            // The fallback base is the scheme and authority of the default testing endpoint, used
            // when the resolved endpoint cannot be parsed.
            var fallback = new Uri(new Uri(DefaultTestingCloudSignEndpoint).GetLeftPart(UriPartial.Authority));
            return GetBaseUriFromSignEndpoint(endpoint, fallback);
        }

        public static Uri GetCloudApiBaseUriForBuildChannel()
        {
            return ResolveCloudApiBaseUriForBuildChannel(
                UpdateChecker.GetBuildUpdateChannel(),
                GetTestingCloudBaseUri(),
                new Uri(ProductionCloudApiBaseUrl));
        }

        /// <summary>
        /// Only the channel "Test", trimmed and compared without case, selects testing; null, empty
        /// or any other channel selects production.
        /// </summary>
        internal static Uri ResolveCloudApiBaseUriForBuildChannel(string buildChannel, Uri testingBaseUri, Uri productionBaseUri)
        {
            return string.Equals(buildChannel?.Trim(), "Test", StringComparison.OrdinalIgnoreCase)
                ? testingBaseUri
                : productionBaseUri;
        }

        public static bool IsLocalEndpoint(string endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint)
                || !Uri.TryCreate(endpoint, UriKind.Absolute, out Uri uri))
            {
                return false;
            }

            return IsLocalHost(uri.Host);
        }

        public static bool IsProductionEndpoint(string endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint)
                || !Uri.TryCreate(endpoint, UriKind.Absolute, out Uri uri))
            {
                return false;
            }

            // Host and path must match, with one trailing slash allowed, and the port must be 443
            // or the scheme's default; the query is ignored.
            return string.Equals(uri.Host, "api.stockcloud.example", StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.AbsolutePath.TrimEnd('/'), "/api/v1/sign", StringComparison.OrdinalIgnoreCase)
                && (uri.Port == 443 || uri.IsDefaultPort);
        }

        /// <summary>
        /// Migra valores legados de producción a HTTPS en el dominio canónico de la app.
        /// </summary>
        public static string NormalizeProductionSignEndpoint(string endpoint)
        {
            // A blank value migrates to the canonical production sign endpoint.
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                return ProductionCloudSignEndpoint;
            }

            string trimmed = endpoint.Trim();
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out Uri uri))
            {
                // Text that is not an absolute URI is returned trimmed but otherwise unchanged.
                return trimmed;
            }

            bool legacyAppServer = string.Equals(uri.Host, LegacyProductionHost, StringComparison.OrdinalIgnoreCase)
                && uri.Port == LegacyProductionPort;
            // Only the legacy server, meaning the legacy host on LegacyProductionPort, or the
            // canonical host is rewritten; the legacy host on any other port passes through.
            if (!legacyAppServer && !string.Equals(uri.Host, "api.stockcloud.example", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed;
            }

            string path = uri.AbsolutePath.TrimEnd('/');
            if (string.IsNullOrWhiteSpace(path) || string.Equals(path, "/", StringComparison.Ordinal))
            {
                return ProductionCloudSignEndpoint;
            }

            if (string.Equals(path, "/api/v1/sign", StringComparison.OrdinalIgnoreCase))
            {
                return ProductionCloudSignEndpoint;
            }

            // Other paths on the legacy server move to the canonical base, with the query dropped:
            // legacy host:3001/api/v1/other becomes the production base plus "/api/v1/other".
            if (legacyAppServer || uri.Port == LegacyProductionPort)
            {
                return ProductionCloudApiBaseUrl + path;
            }

            return trimmed;
        }

        public static bool IsTestingEndpoint(string endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint)
                || !Uri.TryCreate(endpoint, UriKind.Absolute, out Uri uri))
            {
                return false;
            }

            // The endpoint matches when it equals the configured override or any known testing
            // address, comparing scheme, host, port and path without case or trailing slash.
            return IsSameEndpoint(uri, GetTestingCloudSignEndpoint())
                || IsSameEndpoint(uri, DefaultTestingCloudSignEndpoint)
                || IsSameEndpoint(uri, LegacyTestingCloudSignEndpoint)
                || IsSameEndpoint(uri, StagingDomainCloudSignEndpoint);
        }

        public static Uri GetBaseUriFromSignEndpoint(string signEndpoint, Uri fallback)
        {
            if (!string.IsNullOrWhiteSpace(signEndpoint)
                && Uri.TryCreate(signEndpoint, UriKind.Absolute, out Uri uri))
            {
                // Keeps only scheme and authority, so any path, query or fragment of the sign
                // endpoint is dropped.
                return new Uri($"{uri.Scheme}://{uri.Authority}");
            }

            return fallback;
        }

        private static string NormalizeSignEndpoint(string endpoint, string fallback)
        {
            // The fallback is returned as given when the value does not parse, so it is not
            // re-normalised.
            string value = string.IsNullOrWhiteSpace(endpoint) ? fallback : endpoint.Trim();
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri))
            {
                return fallback;
            }

            return $"{uri.Scheme}://{uri.Authority}{uri.AbsolutePath}";
        }

        private static bool IsSameEndpoint(Uri endpoint, string expected)
        {
            if (!Uri.TryCreate(expected, UriKind.Absolute, out Uri expectedUri))
            {
                return false;
            }

            return string.Equals(endpoint.Scheme, expectedUri.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(endpoint.Host, expectedUri.Host, StringComparison.OrdinalIgnoreCase)
                && endpoint.Port == expectedUri.Port
                && string.Equals(
                    endpoint.AbsolutePath.TrimEnd('/'),
                    expectedUri.AbsolutePath.TrimEnd('/'),
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same user, machine, process precedence as the selector flag; the chosen value is
        /// returned untrimmed, and NormalizeSignEndpoint trims it.
        /// </summary>
        private static string? GetEndpointOverrideFromEnvironment()
        {
            string? userOverride = Environment.GetEnvironmentVariable(TestingEndpointEnvName, EnvironmentVariableTarget.User);
            if (!string.IsNullOrWhiteSpace(userOverride))
            {
                return userOverride;
            }

            string? machineOverride = Environment.GetEnvironmentVariable(TestingEndpointEnvName, EnvironmentVariableTarget.Machine);
            if (!string.IsNullOrWhiteSpace(machineOverride))
            {
                return machineOverride;
            }

            string? envOverride = Environment.GetEnvironmentVariable(TestingEndpointEnvName);
            return string.IsNullOrWhiteSpace(envOverride) ? null : envOverride;
        }

        /// <summary>
        /// Accepts 1/true/yes and 0/false/no in any case; anything else yields defaultValue.
        /// </summary>
        private static bool ParseBool(string value, bool defaultValue)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            string normalized = value.Trim();
            if (normalized.Equals("1", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("true", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("yes", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (normalized.Equals("0", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("false", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("no", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return defaultValue;
        }

        public static TimeSpan GetCloudHttpTimeout(TimeSpan defaultTimeout)
        {
            // Reads only the process environment; the value must be a positive whole number of
            // seconds, so "30" gives 30 s, while "0", "-5" or "abc" keep defaultTimeout.
            string? timeoutStr = Environment.GetEnvironmentVariable("PRIRATO_HTTP_TIMEOUT_SECONDS");
            return int.TryParse(timeoutStr, out int timeoutVal) && timeoutVal > 0
                ? TimeSpan.FromSeconds(timeoutVal)
                : defaultTimeout;
        }
    }
}
