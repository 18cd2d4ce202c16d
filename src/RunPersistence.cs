/*
 * Serializes per-run rust save data to JSON and stores it beside the game save. Decode checks the
 * raw JSON shape before binding it. Save and Read choose between the plain sidecar file and a
 * revision file named after the SHA-256 of the game save, and every write goes through
 * WriteAtomic.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RustyBots
{
    internal static class RunPersistence
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MaxDepth = 16,
            NullValueHandling = NullValueHandling.Ignore
        };

        internal static string Encode(RunRustSaveData data) => JsonConvert.SerializeObject(data, Settings);

        internal static RunRustSaveData Decode(string json)
        {
            using var reader = new StringReader(json);
            using JsonReader jsonReader = new JsonTextReader(reader) { MaxDepth = Settings.MaxDepth };
            JObject root = JObject.Load(jsonReader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // A true result from Read means content follows the root object; that is rejected, as
            // are a missing or non-integer Version and a missing Players array.
            if (jsonReader.Read() || !(root["Version"] is JValue version) || version.Type != JTokenType.Integer ||
                !(root["Players"] is JArray players))
                throw new JsonSerializationException("Missing run version or player records.");
            // Each record needs a string SteamId and a Snapshot with an integer Version plus Rust,
            // PartCleaner and Detached arrays; one bad record rejects the whole file.
            foreach (var entry in players)
            {
                if (!(entry is JObject record) || !(record["SteamId"] is JValue id) ||
                    id.Type != JTokenType.String || !(record["Snapshot"] is JObject snapshot))
                    throw new JsonSerializationException("Incomplete player snapshot.");
                if (!(snapshot["Version"] is JValue snapVersion) || snapVersion.Type != JTokenType.Integer ||
                    !(snapshot["Rust"] is JArray) || !(snapshot["PartCleaner"] is JArray) ||
                    !(snapshot["Detached"] is JArray))
                    throw new JsonSerializationException("Incomplete player snapshot.");
            }
            return root.ToObject<RunRustSaveData>(JsonSerializer.Create(Settings)) ??
                   throw new JsonSerializationException("Missing run snapshot.");
        }

        internal static string RevisionPath(string sidecar, string gameSave)
        {
            if (!File.Exists(gameSave)) return null;
            using var stream = File.OpenRead(gameSave);
            using var sha = System.Security.Cryptography.SHA256.Create();
            // Hex with the dashes removed gives 64 characters, so each distinct game save content
            // gets its own file in the .revisions folder.
            string digest = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            return Path.Combine(sidecar + ".revisions", digest + ".json");
        }

        internal static void Save(string sidecar, string revision, string json)
        {
            if (revision != null)
            {
                WriteAtomic(revision, json);
                return;
            }
            WriteAtomic(sidecar, json);
        }

        internal static string Read(string sidecar, string revision)
        {
            // Once the .revisions folder exists, the sidecar is read only for a null revision (no
            // game save), which is where Save then writes.
            string path = revision != null && Directory.Exists(sidecar + ".revisions") ? revision : sidecar;
            return path != null && File.Exists(path) ? File.ReadAllText(path) : null;
        }

        internal static void WriteAtomic(string path, string content)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // Writes to a uniquely named temp file beside the target, then File.Replace swaps it
            // over an existing file or File.Move puts it in place; finally deletes the temp if
            // either step failed.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, content);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
}
