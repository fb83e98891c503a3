using Json.Path;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SdrClient
{
    /// <summary>
    /// Reads a study's JSON from a file or from the study definitions repository API, and queries
    /// it with JSONPath.
    /// </summary>
    public static class SdrReader
    {
        #region Public Functions

        /// <summary>
        /// The file's text; throws when the path is empty or the file does not exist.
        /// </summary>
        public static string GetStudyFromFile(string path)
        {
            return File.ReadAllText(path);
        }

        /// <summary>
        /// GET with the client certificate, the bearer token and the usdmVersion header; returns
        /// the status and the body. A certificate that cannot be loaded throws.
        /// </summary>
        public static (HttpStatusCode, string) GetStudyFromApi(string url, string token, string certificateFile, string certificatePassword, string usdmVersion)
        {
            using HttpClientHandler handler = new();
            handler.ClientCertificates.Add(X509CertificateLoader.LoadPkcs12FromFile(certificateFile, certificatePassword));
            using HttpClient client = new(handler);
            using HttpRequestMessage request = new(HttpMethod.Get, url);
            request.Headers.Authorization = new("Bearer", token);
            request.Headers.Add("usdmVersion", usdmVersion);
            using HttpResponseMessage response = client.Send(request);
            using StreamReader reader = new(response.Content.ReadAsStream());
            return (response.StatusCode, reader.ReadToEnd());
        }

        /// <summary>
        /// Path of the parent of the first node the path selects, without the leading "$"; null
        /// when nothing is selected.
        /// </summary>
        public static string? GetParentJsonPath(string jsonPathToValue, string json)
        {
            Node? node = Select(jsonPathToValue, json, out _).FirstOrDefault();
            if (node == null || node.Location == null || node.Location.Segments.Length == 0)
            {
                return null;
            }

            return ToPath(node.Location.Segments.SkipLast(1));
        }

        /// <summary>
        /// Every value the path selects: a string as its text, anything else as its JSON text. An
        /// unparsable path gives an empty list and the parse error.
        /// </summary>
        public static List<string> GetSdrValues(string jsonPath, string json, out string? parseError)
        {
            return Select(jsonPath, json, out parseError).Select(node => ToValue(node.Value)).ToList();
        }

        /// <summary>
        /// True when a value at the path is the study id, in any case; false when none is, or the
        /// path or the JSON does not parse.
        /// </summary>
        public static bool HasStudyWithId(string json, Guid studyId, string studyIdPath)
        {
            try
            {
                return GetSdrValues(studyIdPath, json, out _)
                    .Any(value => Guid.TryParse(value, out Guid id) && id == studyId);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region Internal Functions

        /// <summary>
        /// The nodes the path selects; an unparsable path gives none and the parse error.
        /// </summary>
        internal static IEnumerable<Node> Select(string jsonPath, string json, out string? parseError)
        {
            parseError = null;
            JsonPath path;
            try
            {
                path = JsonPath.Parse(jsonPath);
            }
            catch (PathParseException exception)
            {
                parseError = exception.Message;
                return Enumerable.Empty<Node>();
            }

            return path.Evaluate(JsonNode.Parse(json)).Matches ?? Enumerable.Empty<Node>();
        }

        /// <summary>
        /// Dotted form of a normalized path, e.g. ".studyDetails.studyArms[1].name"; names that
        /// are not plain identifiers keep the bracket form.
        /// </summary>
        internal static string ToPath(IEnumerable<PathSegment> segments)
        {
            return string.Concat(segments.Select(segment => segment.Selectors[0] switch
            {
                IndexSelector index => $"[{index.Index}]",
                NameSelector name when Regex.IsMatch(name.Name, "^[A-Za-z_][A-Za-z0-9_]*$") => "." + name.Name,
                _ => segment.ToString()
            }));
        }

        internal static string ToValue(JsonNode? node)
        {
            return node is JsonValue value && value.TryGetValue(out string? text) ? text : node?.ToJsonString() ?? "null";
        }

        #endregion
    }
}
