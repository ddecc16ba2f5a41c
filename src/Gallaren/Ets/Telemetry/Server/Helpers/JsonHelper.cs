using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Gallaren.Ets.Telemetry.Server.Helpers
{
    public static class JsonHelper
    {
        // The phone's request bodies: snake_case names, dictionary keys as they are.
        public static readonly JsonSerializerSettings RestSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
        };
    }
}
