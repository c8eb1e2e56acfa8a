using Newtonsoft.Json;

namespace VideoConnect.Core.Storage
{
    /// <summary>
    /// One set of JSON settings for every file the program writes and for deep copies of the
    /// settings, so a value survives any round trip the same way.
    /// </summary>
    public static class JsonSetup
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
        };
    }
}
