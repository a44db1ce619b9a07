/*
 * Thin Newtonsoft.Json wrappers; BaseConfigurationService reads settings through
 * GetObjectFromJson, and PaymentsService catches its JsonException for data that is not JSON.
 */
using Newtonsoft.Json;

namespace Plugin.Sdk.Extensions
{
    public static class JsonExtensions
    {
        public static string ToJson(this object value, Formatting formatting)
        {
            return JsonConvert.SerializeObject(value, formatting);
        }

        public static T GetObjectFromJson<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
