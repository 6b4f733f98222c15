/*
 * The stand-ins' data: one JSON document, loaded from a seed file (or given by a test), with a
 * section per host ("database", "marketplace", "invoicing", "erp"). Every change is written out
 * at once to state.json in the output folder, so the outcome of a run can be read there.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs
{
    public static class Store
    {
        public static readonly object Gate = new();
        public static JsonObject Data { get; private set; } = new();
        public static string OutDir { get; private set; } = "";

        public static void Load(JsonObject seed, string outDir)
        {
            lock (Gate)
            {
                Data = seed;
                OutDir = outDir;
                Directory.CreateDirectory(outDir);
                Save();
            }
        }

        public static void Save()
        {
            File.WriteAllText(Path.Combine(OutDir, "state.json"), Data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        public static JsonObject Section(string name) => Child(Data, name);

        public static JsonObject Child(JsonObject parent, string name)
        {
            if (parent[name] is not JsonObject child)
                parent[name] = child = new JsonObject();
            return child;
        }

        public static JsonArray Table(JsonObject parent, string name)
        {
            if (parent[name] is not JsonArray table)
                parent[name] = table = new JsonArray();
            return table;
        }

        public static string? Text(JsonNode? node) => node?.ToString();
    }
}
