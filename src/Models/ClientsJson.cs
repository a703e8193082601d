/*
 * Loads and saves the full client list as one indented JSON array, using a single shared options
 * object. Load returns an empty list when the file is missing or holds JSON null, and throws when
 * it cannot be read or parsed. Save rewrites the whole file from the given sequence.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValvoVio.Models
{
    /// <summary>Laden en opslaan van clients.json.</summary>
    public static class ClientsJson
    {
        /// <summary>
        /// Property names are matched case-insensitively on read. Enums are stored as camelCase
        /// strings, and null values such as an unset colour are left out.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        };

        public static List<Client> Load(string path)
        {
            if (!File.Exists(path))
                return new List<Client>();
            try
            {
                return JsonSerializer.Deserialize<List<Client>>(File.ReadAllText(path), Options) ?? new List<Client>();
            }
            catch (Exception ex)
            {
                throw new InvalidDataException($"{path} kon niet worden gelezen: {ex.Message}", ex);
            }
        }

        public static void Save(IEnumerable<Client> clients, string path)
        {
            // The parent folder is created first, so the first save works on a fresh install. The
            // write then replaces the entire file.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(clients.ToList(), Options));
        }
    }
}
