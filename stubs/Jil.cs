// Stand-in for the Jil JSON package, which NuGet does not serve here: only the members that the
// project calls, handing the work on to Newtonsoft.Json.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Jil
{
    public sealed class Options
    {
        public static readonly Options IncludeNullsCamelCase = new Options(false, false, true);
        public static readonly Options ISO8601PrettyPrintExcludeNullsIncludeInherited = new Options(true, true, false);

        internal readonly JsonSerializerSettings Settings;

        public Options(bool prettyPrint = false, bool excludeNulls = false, bool camelCase = false)
        {
            Settings = new JsonSerializerSettings
            {
                Formatting = prettyPrint ? Formatting.Indented : Formatting.None,
                NullValueHandling = excludeNulls ? NullValueHandling.Ignore : NullValueHandling.Include,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = camelCase ? new CamelCaseNamingStrategy() : new DefaultNamingStrategy()
                }
            };
        }
    }

    public static class JSON
    {
        static readonly Options Default = new Options();

        public static string Serialize<T>(T data, Options options = null)
        {
            return JsonConvert.SerializeObject(data, typeof(T), (options ?? Default).Settings);
        }

        public static T Deserialize<T>(string text, Options options = null)
        {
            return JsonConvert.DeserializeObject<T>(text, (options ?? Default).Settings);
        }

        public static object Deserialize(string text, System.Type type, Options options = null)
        {
            return JsonConvert.DeserializeObject(text, type, (options ?? Default).Settings);
        }
    }
}
