/*
 * Fetches a structure model or slab forces from the ETABS link over HTTP on the local machine, or
 * reads a structure model from a file on disk. Both fetch methods first call Pairing to get the
 * token and port from a JSON settings file, and they send the token in a request header.
 * Connection failures, 404 replies and other error statuses are turned into ArgError messages
 * meant for the user. Any data that is returned or read as JSON is accepted only if its Schema
 * starts with the expected prefix.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using Torbelio.Structure;

namespace VelneNex
{
    internal static class EtabsSource
    {
        /// <summary>
        /// Fallback port, used when the settings file is missing or gives no positive integer port.
        /// </summary>
        public const int Port = 8789;

        public static string SettingsPath => Path.Combine(Settings.Folder, "etabs.json");

        public static StructureModel FromEtabs(bool design = true, TimeSpan? timeout = null)
        {
            // Pairing throws before any client is created, so a machine without a stored token
            // never sends a request.
            var (token, port) = Pairing();

            using (var client = new HttpClient { Timeout = timeout ?? TimeSpan.FromMinutes(5) })
            {
                client.DefaultRequestHeaders.Add("X-Torbelio-Token", token);

                HttpResponseMessage response;
                try
                {
                    // The call blocks on the async request. With design true there is no query
                    // string, and with false "?design=0" is added. Any exception, including a
                    // timeout, is replaced by the same ArgError, and the original exception is
                    // dropped.
                    response = client.GetAsync("http://127.0.0.1:" + port + "/structure" + (design ? "" : "?design=0")).GetAwaiter().GetResult();
                }
                catch (Exception)
                {
                    throw new ArgError(
                        "ETABS did not answer. Open the model in ETABS and start "
                        + "Tools ▸ Torbelio Link, then try again.");
                }

                // The body is read before the status is checked, so Refusal can pull an error
                // message out of it.
                string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                // 404 is tested before the general failure check, so it gets its own message
                // instead of "ETABS refused".
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new ArgError(
                        "The Torbelio Link in ETABS is an older version that cannot "
                        + "send the structure. Install the new TorbelioEtabs plugin "
                        + "and restart ETABS.");
                }

                if (!response.IsSuccessStatusCode)
                    throw new ArgError("ETABS refused: " + Refusal(body));

                return Parse(body);
            }
        }

        public static SlabForces SlabsFromEtabs(TimeSpan? timeout = null)
        {
            var (token, port) = Pairing();

            // The default timeout here is ten minutes, twice the five minutes that FromEtabs uses.
            using (var client = new HttpClient { Timeout = timeout ?? TimeSpan.FromMinutes(10) })
            {
                client.DefaultRequestHeaders.Add("X-Torbelio-Token", token);

                HttpResponseMessage response;
                try
                {
                    response = client.GetAsync("http://127.0.0.1:" + port + "/slabs").GetAwaiter().GetResult();
                }
                catch (Exception)
                {
                    throw new ArgError(
                        "ETABS did not answer. Open the slab model in ETABS and "
                        + "start Tools ▸ Torbelio Link, then try again.");
                }

                string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new ArgError(
                        "The Torbelio Link in ETABS is an older version that cannot "
                        + "send slab moments. Install the new TorbelioEtabs plugin "
                        + "and restart ETABS.");
                }

                if (!response.IsSuccessStatusCode)
                    throw new ArgError("ETABS refused: " + Refusal(body));

                var forces = JsonSerializer.Deserialize<SlabForces>(body, Wire.Options);
                // A body of the JSON literal null gives a null result, which is rejected here
                // along with a missing or wrong schema.
                if (forces == null || forces.Schema == null || !forces.Schema.StartsWith("torbelio.slabforces/", StringComparison.Ordinal))
                    throw new ArgError("That is not what the Torbelio Link sends for slabs.");
                return forces;
            }
        }

        private static (string Token, int Port) Pairing()
        {
            string token = null;
            // The port keeps its default unless the file has a positive int, so "port": 0, a
            // negative value or a string leaves 8789.
            int port = Port;
            try
            {
                if (File.Exists(SettingsPath))
                {
                    using (var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath)))
                    {
                        JsonElement t;
                        if (doc.RootElement.TryGetProperty("token", out t))
                            token = t.GetString();
                        JsonElement p;
                        if (doc.RootElement.TryGetProperty("port", out p) && p.TryGetInt32(out int value) && value > 0)
                            port = value;
                    }
                }
            }
            catch { token = null; }

            if (string.IsNullOrEmpty(token))
            {
                throw new ArgError(
                    "The Torbelio Link for ETABS has never run on this computer. "
                    + "In ETABS: Tools ▸ Add/Show Plug-Ins, add TorbelioEtabs.dll, "
                    + "then Tools ▸ Torbelio Link.");
            }
            return (token, port);
        }

        public static StructureModel FromFile(string path)
        {
            if (!File.Exists(path))
                throw new ArgError("There is no file «" + path + "».");

            // The extension is lowercased, so ".E2K" is treated the same as ".e2k".
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".json")
                return Parse(File.ReadAllText(path));
            if (ext == ".e2k" || ext == ".$et")
                return E2kReader.ReadFile(path);

            throw new ArgError(
                "«" + Path.GetFileName(path) + "» is not a file this can read: an "
                + "ETABS .e2k or .$et, or a structure .json.");
        }

        public static StructureModel Parse(string json)
        {
            var structure = JsonSerializer.Deserialize<StructureModel>(json, Wire.Options);
            // Malformed JSON is not caught here, so the JsonException from Deserialize reaches the
            // caller.
            if (structure == null || structure.Schema == null || !structure.Schema.StartsWith("torbelio.structure/", StringComparison.Ordinal))
                throw new ArgError("That is not a structure sent by the Torbelio Link.");
            return structure;
        }

        private static string Refusal(string body)
        {
            try
            {
                using (var doc = JsonDocument.Parse(body))
                {
                    JsonElement e;
                    // TryGetProperty throws when the root is not an object, and the catch below
                    // handles that along with a parse failure.
                    if (doc.RootElement.TryGetProperty("message", out e))
                    {
                        return e.GetString();
                    }
                }
            }
            catch { }
            // Without a readable "message", the raw body is shown instead, cut to 200 characters.
            // For example, a 500-character HTML error page shows only its first 200 characters.
            return body.Length > 200 ? body.Substring(0, 200) : body;
        }
    }
}
