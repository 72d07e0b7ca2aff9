/*
 * Looks up one registry key by exact name through a remote search service and returns the first
 * match, or null. All instances share one static HttpClient. Its Sentry handler wraps a socket
 * handler capped at five connections per server, and the base address comes from COMPONENTSDB_URL
 * when that is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Core
{
    internal class ComponentsDbService
    {
        /// <summary>
        /// Read once when the type is initialized, so changing the environment variable later has
        /// no effect.
        /// </summary>
        private static readonly string baseUrl = Environment.GetEnvironmentVariable("COMPONENTSDB_URL") ?? "https://componentsdb.example/api";

        private readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private static readonly Sentry.SentryHttpMessageHandler httpHandler = new()
        {
            InnerHandler = new SocketsHttpHandler
            {
                MaxConnectionsPerServer = 5
            }
        };

        private static readonly HttpClient client = new(httpHandler);


        public async Task<Models.Database.RegistryKeyResponseDto> GetRegistryKeyByName(string name, CancellationToken token)
        {
            Logger.Debug("Attempting to search for registry key {name} in database", name);

            // The search covers key names only, needs an exact match and returns at most one
            // result.
            var searchDto = new Models.Database.SearchDto
            {
                query = name,
                searchKeyName = true,
                searchValueData = false,
                searchValueName = false,
                limit = 1,
                exactMatch = true,
                keyType = Models.Database.SearchDto.SearchKeyType.All
            };

            var response = await client.PostAsJsonAsync($"{baseUrl}/Search", searchDto, token);
            // A non-success status returns null, but transport errors and cancellation still
            // surface as exceptions.
            if (!response.IsSuccessStatusCode) return null;
            var options = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            // Case-insensitive matching means the casing of property names in the JSON need not
            // match the DTO.
            var respList = System.Text.Json.JsonSerializer.Deserialize<List<Models.Database.RegistryKeyResponseDto>>(await response.Content.ReadAsStreamAsync(), options);
            if (respList == null || !respList.Any()) return null;
            return respList.FirstOrDefault();
        }
    }
}
