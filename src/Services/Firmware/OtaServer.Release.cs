/*
 * Maps a release between JSON and the Release record. ToJson writes every field. FromJson reads a
 * server object leniently and returns null, not an exception, when the node is not an object or a
 * required field is missing or of the wrong kind.
 */
namespace ZenbeTro.Services.Firmware
{
    public sealed partial class OtaServer
    {
        /// <summary>A release as the update server describes it.</summary>
        public sealed record Release(int Id, int Version, char Product, int Size, string Sha256, string Url, string Notes)
        {
            public System.Text.Json.Nodes.JsonObject ToJson() => new()
            {
                ["id"] = Id, ["version"] = Version, ["product"] = Product.ToString(), ["size"] = Size,
                ["sha256"] = Sha256, ["url"] = Url, ["notes"] = Notes
            };

            public static Release? FromJson(System.Text.Json.Nodes.JsonNode? o)
            {
                if (o is not System.Text.Json.Nodes.JsonObject j) return null;
                // Accepts a number or a numeric string, and fractional numbers are truncated: 12.0
                // falls through to the double case and gives 12, "12" parses to 12, and 12.9 also
                // gives 12.
                int? Int(System.Text.Json.Nodes.JsonNode? v)
                {
                    if (v is not System.Text.Json.Nodes.JsonValue jv) return null;
                    if (jv.TryGetValue<int>(out var i)) return i;
                    if (jv.TryGetValue<long>(out var l)) return (int)l;
                    if (jv.TryGetValue<double>(out var d)) return (int)d;
                    if (jv.TryGetValue<string>(out var s) && int.TryParse(s, out var p)) return p;
                    return null;
                }
                // Only JSON strings count, so a number in a string field reads as null.
                string? Str(System.Text.Json.Nodes.JsonNode? v)
                    => v is System.Text.Json.Nodes.JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;
                var id = Int(j["id"]); var ver = Int(j["version"]); var size = Int(j["size"]);
                var product = Str(j["product"]); var sha = Str(j["sha256"]); var url = Str(j["url"]);
                // Notes is the only optional field, and an empty product string is rejected
                // because its first character is needed below.
                if (id is null || ver is null || size is null || string.IsNullOrEmpty(product) || sha is null || url is null)
                    return null;
                // Product keeps only the first character, notes default to empty, and the hash is
                // lowercased so it matches the lowercase hex that Verify computes.
                return new Release(id.Value, ver.Value, product[0], size.Value,
                    sha.ToLowerInvariant(), url, Str(j["notes"]) ?? "");
            }
        }
    }
}
