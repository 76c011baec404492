/*
 * Wraps a single HttpClient to call a server's REST endpoints: it fetches characterisation
 * configurations, posts PIM results, runs field and calibration verification, and requests
 * signatures, calibration event ids and calibration file uploads. The SecretKey and AccessToken
 * setters change that client's default headers, so they should be set before any request that
 * needs them. Relative paths are appended directly to the base URL. Most methods share one
 * pattern: send the request, read the body as a string, throw an Exception holding the status code
 * and body on a non-success status, then parse the body with JsonDocument and read one property
 * from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Gardezo.PimPalClient
{
    public class Client
    {
        /// <summary>
        /// Prefixed verbatim to paths such as "api/pimpal/...", so it must end with a separator; a
        /// base URL without a trailing slash would run into the path segment.
        /// </summary>
        private string m_baseUrl;
        /// <summary>
        /// Mirrors the Secret-Key default header; PostCalibrationFile also reads it to pick the
        /// upload route.
        /// </summary>
        private string? m_secretKey;
        /// <summary>
        /// Mirrors the Bearer Authorization default header.
        /// </summary>
        private string? m_accessToken;

        /// <summary>
        /// Default headers set on this instance are attached to every request this Client sends.
        /// </summary>
        private readonly HttpClient m_httpClient = new HttpClient();

        /// <summary>
        /// Initializes a new instance of the <see cref="Client"/> class.
        /// </summary>
        /// <param name="baseUrl">The base url.</param>
        public Client(string baseUrl)
        {
            m_baseUrl = baseUrl;
        }

        /// <summary>
        /// Gets or sets the secret key to use when accessing PIM Analyser.
        /// </summary>
        public string? SecretKey
        {
            get { return m_secretKey; }
            set
            {
                // Assigning the current value again changes nothing, so the headers are left
                // alone.
                if (m_secretKey != value)
                {
                    m_secretKey = value;

                    if (value != null)
                    {
                        // Add appends a value to an existing header instead of replacing it, so
                        // the old value is removed first; without this a changed key would be sent
                        // as two values.
                        m_httpClient.DefaultRequestHeaders.Remove("Secret-Key");
                        m_httpClient.DefaultRequestHeaders.Add("Secret-Key", value);
                    }
                    else
                    {
                        // A null key means the header is no longer sent at all.
                        m_httpClient.DefaultRequestHeaders.Remove("Secret-Key");
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the access token to use when accessing PIM Analyser.
        /// </summary>
        public string? AccessToken
        {
            get { return m_accessToken; }
            set
            {
                if (m_accessToken != value)
                {
                    m_accessToken = value;

                    if (value != null)
                    {
                        // Sends the token as "Bearer <token>"; assigning null below stops sending
                        // Authorization.
                        m_httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", value);
                    }
                    else
                    {
                        m_httpClient.DefaultRequestHeaders.Authorization = null;
                    }
                }
            }
        }


        /// <summary>
        /// Gets the current configuration.
        /// </summary>
        public async Task<IEnumerable<CharacterisationConfiguration>> GetCharacterisationConfiguration()
        {
            // The GET task is stored first and awaited inside the using expression below.
            var response = m_httpClient.GetAsync(m_baseUrl + "api/viewmodels/pimpal/characterisation-configuration").ConfigureAwait(false);
            // EnsureSuccessStatusCode throws HttpRequestException on a non-success status, so
            // unlike the other methods, the error body is not included in the message.
            using (var stream = await (await response).EnsureSuccessStatusCode().Content.ReadAsStreamAsync().ConfigureAwait(false))
            {
                // Load reads the whole stream into a list before returning, so disposing the
                // stream afterwards does not break the returned enumerable.
                return CharacterisationConfiguration.Load(stream);
            }
        }

        /// <summary>
        /// Posts the factory characterisation.
        /// </summary>
        /// <param name="result">The result.</param>
        public async Task PostFactoryCharacterisation(StandardPimResult result)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                // The result is buffered in memory so it can be sent as the request body.
                result.Save(stream);
                // Rewinds after writing; StreamContent sends from the current position, so without
                // this the body would be empty.
                stream.Seek(0, System.IO.SeekOrigin.Begin);

                var content = new StreamContent(stream);
                var response = await m_httpClient.PostAsync(m_baseUrl + "api/pimpal/factory-characterisation", content).ConfigureAwait(false);
                // The status is checked by hand rather than with EnsureSuccessStatusCode so the
                // server's body text can go into the exception.
                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Gives messages such as "BadRequest: <body>", or "NotFound." when the body is
                    // empty.
                    throw new Exception(!string.IsNullOrEmpty(error) ? $"{response.StatusCode}: {error}" : $"{response.StatusCode}.");
                }
            }
        }

        /// <summary>
        /// Same buffering, rewind and error handling as PostFactoryCharacterisation, but sends a
        /// whole collection to the collection endpoint.
        /// </summary>
        public async Task PostFactoryCharacterisationCollection(ResultCollection collection)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                collection.Save(stream);
                stream.Seek(0, System.IO.SeekOrigin.Begin);

                var content = new StreamContent(stream);
                var response = await m_httpClient.PostAsync(m_baseUrl + "api/pimpal/factory-characterisation-collection", content).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new Exception(!string.IsNullOrEmpty(error) ? $"{response.StatusCode}: {error}" : $"{response.StatusCode}.");
                }
            }
        }

        /// <summary>
        /// Send a set of PIM characterisation results collected in the field.
        /// Returns the result of the field verification.
        /// </summary>
        public async Task<Verification> PostFieldVerification(ResultCollection collection, int verificationId)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                collection.Save(stream);
                stream.Seek(0, System.IO.SeekOrigin.Begin);

                var content = new StreamContent(stream);
                // The verification id becomes the last path segment.
                var address = $"{m_baseUrl}api/pimpal/field-verification/{verificationId}";
                var response = await m_httpClient.PostAsync(address, content).ConfigureAwait(false);
                // The body is read before the status check because it is needed both for the error
                // message and, on success, as the JSON to parse.
                var error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(!string.IsNullOrEmpty(error) ? $"{response.StatusCode}: {error}" : $"{response.StatusCode}.");
                }

                // On success the body must be a JSON object; Parse throws JsonException for
                // anything else.
                using var jsonDoc = JsonDocument.Parse(error);
                var root = jsonDoc.RootElement;

                // A success status can still carry an "error" object; its "reason" and "message"
                // become a VerificationException. GetProperty throws if either of them is missing.
                if (root.TryGetProperty("error", out JsonElement errorElement))
                {
                    var errorReason = errorElement.GetProperty("reason").GetString();
                    var errorMsg = errorElement.GetProperty("message").GetString();
                    throw new VerificationException(errorReason, errorMsg);
                }

                // Get the actual data object
                JsonElement dataElement = root.GetProperty("data");

                // Use an AOT-safe Source Generator context
                return JsonSerializer.Deserialize(
                    dataElement.GetRawText(),
                    SourceGenerationContext.Default.Verification);
            }
        }

        /// <summary>
        /// Verify calibration of this device. Checks CalDate, CalDueDate, and CalEventId
        /// each against what's in PIM Analyser and writes any deltas found. Updates
        /// CalApproved as needed and returns the resulting verification.
        /// Throws if the server returns no items, or if device does not exist in database.
        /// </summary>
        public async Task<Verification> VerifyCalibration(string serialNumber, DateTime calDate, DateTime calDueDate, int? calEventId, string clientAppName, string clientAppVersion)
        {
            // A single patch-style operation: op and path select the server action, DateTime
            // values are written as ISO 8601 strings, and a null calEventId becomes JSON null.
            JsonNode item = new JsonObject
            {
                ["op"] = "Verify",
                ["path"] = "/VerifyCalibration",
                ["SerialNumber"] = serialNumber,
                ["CalDate"] = calDate,
                ["CalDueDate"] = calDueDate,
                ["CalEventId"] = calEventId,
                ["ClientAppName"] = clientAppName,
                ["ClientAppVersion"] = clientAppVersion,
            };

            // The server expects an array of operations, so the one item is wrapped before it is
            // sent as UTF-8 JSON.
            var content = new StringContent(new JsonArray(item).ToString(), Encoding.UTF8, "application/json");
            var response = await m_httpClient.PatchAsync(m_baseUrl + "api/viewmodels/pimpal", content).ConfigureAwait(false);
            var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(!string.IsNullOrEmpty(raw) ? $"{response.StatusCode}: {raw}" : $"{response.StatusCode}.");
            }

            using var jsonDoc = JsonDocument.Parse(raw);
            // The response is read as an array and only its first element is used; an empty array
            // makes the indexer throw.
            var root = jsonDoc.RootElement[0];

            JsonElement successElement;
            // A missing Success property counts as success; only an explicit false throws, using
            // Message as the text.
            if (root.TryGetProperty("Success", out successElement) && successElement.GetBoolean() == false)
                throw new Exception(root.GetProperty("Message").GetString());

            // The first array element itself, not a nested data property, is the Verification.
            return JsonSerializer.Deserialize(root.GetRawText(), SourceGenerationContext.Default.Verification);
        }

        /// <summary>
        /// Retrieves the BDL numbers supported for RL Calibration Standards
        /// </summary>
        public async Task<Dictionary<RlStandardType, List<string>>> GetRlStandards()
        {
            // Same request and error pattern as the other GET calls, including the check for an
            // "error" object on a 2xx response.
            string address = m_baseUrl + "api/pimpal/rl-standards";
            var response = await m_httpClient.GetAsync(address).ConfigureAwait(false);
            var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(!string.IsNullOrEmpty(raw) ? $"{response.StatusCode}: {raw}" : $"{response.StatusCode}.");
            }

            using var jsonDoc = JsonDocument.Parse(raw);
            var root = jsonDoc.RootElement;

            if (root.TryGetProperty("error", out JsonElement errorElement))
            {
                var errorReason = errorElement.GetProperty("reason").GetString();
                var errorMsg = errorElement.GetProperty("message").GetString();
                throw new VerificationException(errorReason, errorMsg);
            }

            // Get the actual data object
            JsonElement dataElement = root.GetProperty("SerialNumbers");

            // Use an AOT-safe Source Generator context
            return JsonSerializer.Deserialize(dataElement.GetRawText(), SourceGenerationContext.Default.DictionaryRlStandardTypeListString) ?? new();
        }

        /// <summary>
        /// Retrieves the bands supported by the Ace Analyser
        /// </summary>
        public async Task<List<string>> GetSupportedBands(string aceSerialNumber)
        {
            // The serial number is appended as the final path segment.
            string address = m_baseUrl + "api/pimpal/supported-bands/" + aceSerialNumber;
            var response = await m_httpClient.GetAsync(address).ConfigureAwait(false);
            var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(!string.IsNullOrEmpty(raw) ? $"{response.StatusCode}: {raw}" : $"{response.StatusCode}.");
            }

            using var jsonDoc = JsonDocument.Parse(raw);
            var root = jsonDoc.RootElement;

            if (root.TryGetProperty("error", out JsonElement errorElement))
            {
                var errorReason = errorElement.GetProperty("reason").GetString();
                var errorMsg = errorElement.GetProperty("message").GetString();
                throw new VerificationException(errorReason, errorMsg);
            }

            // Get the actual data object
            JsonElement dataElement = root.GetProperty("Bands");

            // Use an AOT-safe Source Generator context
            return JsonSerializer.Deserialize(dataElement.GetRawText(), SourceGenerationContext.Default.ListString) ?? new();
        }

        /// <summary>
        /// Sets the `CalRequested` flag to true for the specified `verificationId`,
        /// signaling to PIM Analyser that a calibration step was performed and a
        /// new calibration is requested.
        /// </summary>
        /// <param name="verificationId">Identifies which entry to modify</param>
        public async Task RequestSupport(int verificationId)
        {
            // Uses the same PATCH envelope as VerifyCalibration but carries only the verification
            // id and returns nothing.
            JsonNode item = new JsonObject
            {
                ["op"] = "Request",
                ["path"] = "/RequestSupport",
                ["VerificationID"] = verificationId,
            };

            var content = new StringContent(new JsonArray(item).ToString(), Encoding.UTF8, "application/json");
            var response = await m_httpClient.PatchAsync(m_baseUrl + "api/viewmodels/pimpal", content).ConfigureAwait(false);
            var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(!string.IsNullOrEmpty(raw) ? $"{response.StatusCode}: {raw}" : $"{response.StatusCode}.");
            }

            using var jsonDoc = JsonDocument.Parse(raw);
            var root = jsonDoc.RootElement[0];

            JsonElement successElement;
            // A 2xx response whose first element has Success set to false is still turned into an
            // exception.
            if (root.TryGetProperty("Success", out successElement) && successElement.GetBoolean() == false)
                throw new Exception(root.GetProperty("Message").GetString());
        }

        /// <summary>
        /// Request signed calibration for a device by serial number. 
        /// </summary>
        /// <param name="serialNumber">The device serial number.</param>
        /// <param name="calDate">The calibration date to sign.</param>
        /// <param name="calDueDate">The calibration due date to sign.</param>
        public async Task<string> SignCalibration(string serialNumber, DateTime calDate, DateTime calDueDate)
        {
            // Fails before any request is made, so an empty serial number never produces a
            // malformed path.
            if (string.IsNullOrEmpty(serialNumber))
            {
                throw new ArgumentException("Serial number must not be null or empty", "serialNumber");
            }

            // Both dates are converted to UTC and written with the round-trip "o" format, so they
            // end in "Z" whatever the local time zone is.
            var httpRequest = $"{m_baseUrl}api/pimpal/sign-calibration/{serialNumber}?" +
                              $"CalDate={calDate.ToUniversalTime():o}&" +
                              $"CalDueDate={calDueDate.ToUniversalTime():o}";
            var response = await m_httpClient.GetAsync(httpRequest).ConfigureAwait(false);
            var responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(!string.IsNullOrEmpty(responseString) ? $"{response.StatusCode}: {responseString}" : $"{response.StatusCode}.");
            }

            using JsonDocument jsonDoc = JsonDocument.Parse(responseString);
            var root = jsonDoc.RootElement;

            // Check if the JSON has a valid "Signature"
            if (root.TryGetProperty("Signature", out JsonElement sigElement) && 
                sigElement.GetString() is { Length: > 0 } sig)
            {
                return sig;
            }

            // Puts the full request URL and body in the message so a failed signing can be traced.
            throw new Exception($"Error getting signature from server. Request: {httpRequest} \n " +
                                $"Response: {response.StatusCode} {responseString}");
        }

        /// <summary>
        /// This overload calls the calibrations route and passes the caller's software name and
        /// version; sectionsCalibrated appears in the query as its enum name text.
        /// </summary>
        public async Task<int> GetNewCalibrationEventId(string serialNumber, DateTime calDate, string calSoftware, string calSoftwareVersion, 
                                                        CalibrationSection sectionsCalibrated)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                throw new ArgumentException("Serial number must not be null or empty", "serialNumber");
            }

            var response = await m_httpClient.GetAsync($"{m_baseUrl}api/calibrations/calibration-event/{serialNumber}?" +
                                                       $"CalDate={calDate.ToUniversalTime():o}&" + 
                                                       $"CalSoftware={calSoftware}&"+ 
                                                       $"CalSoftwareVersion={calSoftwareVersion}&" + 
                                                       $"SectionsCalibrated={sectionsCalibrated}").ConfigureAwait(false);
            var responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(!string.IsNullOrEmpty(responseString) ? $"{response.StatusCode}: {responseString}" : $"{response.StatusCode}.");
            }

            using JsonDocument jsonDoc = JsonDocument.Parse(responseString);
            var root = jsonDoc.RootElement;

            // A missing CalibrationEventId causes an exception; GetInt32 also throws if the value
            // is not an integer that fits Int32.
            if (root.TryGetProperty("CalibrationEventId", out JsonElement eventElement))
            {
                return eventElement.GetInt32();
            }

            throw new Exception($"Error getting CalibrationEventId from server. Response: {response.StatusCode} {responseString}");
        }

        /// <summary>
        /// This overload calls the testpoint route with CalSoftware fixed, and it can ask the
        /// server to add the device; the bools appear in the query as "True" or "False".
        /// </summary>
        public async Task<int> GetNewCalibrationEventId(string serialNumber, string deviceModel, DateTime calDate, string testPointVersion, string userName, 
                                                        CalibrationSection sectionsCalibrated,
                                                        bool isSignedCalibration, bool addDeviceToDatabase)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                throw new ArgumentException("Serial number must not be null or empty", nameof(serialNumber));
            }

            // A device model is only required when the device is to be added; otherwise an empty
            // model is passed through.
            if (addDeviceToDatabase && string.IsNullOrEmpty(deviceModel))
            {
                throw new ArgumentException("Cannot add device to the database if model is null or empty", nameof(deviceModel));
            }

            var response = await m_httpClient.GetAsync($"{m_baseUrl}api/testpoint/calibration-event/{serialNumber}?" +
                                                       $"CalDate={calDate.ToUniversalTime():o}&" +
                                                       $"CalSoftware=TestPoint&" +
                                                       $"CalSoftwareVersion={testPointVersion}&UserName={userName}&" +
                                                       $"SectionsCalibrated={sectionsCalibrated}&" +
                                                       $"IsSignedCalibration={isSignedCalibration}&" +
                                                       $"DeviceModel={deviceModel}&" +
                                                       $"AddDeviceToDatabase={addDeviceToDatabase}").ConfigureAwait(false);
            var responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(!string.IsNullOrEmpty(responseString) ? $"{response.StatusCode}: {responseString}" : $"{response.StatusCode}.");
            }

            using JsonDocument jsonDoc = JsonDocument.Parse(responseString);
            var root = jsonDoc.RootElement;

            if (root.TryGetProperty("CalibrationEventId", out JsonElement eventElement))
            {
                return eventElement.GetInt32();
            }

            throw new Exception($"Error getting CalibrationEventId from server. Response: {response.StatusCode} {responseString}");
        }

        // To simplify the http(s) request code, the full contents of the calibration file passed across.
        // This makes the file size kind of limited but for current purposes should be fine.
        public async Task PostCalibrationFile(string serialNumber, int calibrationEventId, string calibrationFile)
        {
            // The route depends on whether a secret key is set: a null or empty key uses the
            // calibrations route, and any other key uses the testpoint route.
            var urlString = string.IsNullOrEmpty(m_secretKey)
                ? $"{m_baseUrl}api/calibrations/calibration-file/{serialNumber}/{calibrationEventId}"
                : $"{m_baseUrl}api/testpoint/calibration-file/{serialNumber}/{calibrationEventId}";
            using (var request = new HttpRequestMessage(HttpMethod.Post, urlString))
            {
                // Lowercased extension without the dot, for example "Cal.XML" gives "xml"; a file
                // with no extension gives an empty string and a filename ending in ".".
                var extension = Path.GetExtension(calibrationFile).TrimStart('.').ToLower();
                // The server-side name comes from the serial number and event id, not from the
                // local file name.
                request.Headers.Add("filename", $"{serialNumber}_{calibrationEventId}.{extension}");

                // The file stream is owned by the content, and the content is disposed with the
                // request at the end of the using block.
                request.Content = new StreamContent(File.OpenRead(calibrationFile));
                var contentType = "application/octet-stream";
                // Only xml and json get specific media types; every other extension is sent as
                // octet-stream.
                if (extension == "xml")
                {
                    contentType = "application/xml";
                }
                else if (extension == "json")
                {
                    contentType = "application/json";
                }
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);

                // SendAsync is used because the per-request filename header cannot be passed
                // through PostAsync.
                var response = await m_httpClient.SendAsync(request).ConfigureAwait(false);
                var responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(!string.IsNullOrEmpty(responseString) ? $"{response.StatusCode}: {responseString}" : $"{response.StatusCode}.");
                }
            }
        }

        public async Task<bool> GetCalibrationFileExists(string serialNumber, int calibrationEventId)
        {
            // The serial number and event id form the path; no query parameters are sent.
            var response = await m_httpClient.GetAsync($"{m_baseUrl}api/calibrations/calibration-file-exists/{serialNumber}/{calibrationEventId}").ConfigureAwait(false);
            var responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(!string.IsNullOrEmpty(responseString) ? $"{response.StatusCode}: {responseString}" : $"{response.StatusCode}.");
            }

            using JsonDocument jsonDoc = JsonDocument.Parse(responseString);
            var root = jsonDoc.RootElement;

            // A missing CalibrationFileExists property causes an exception rather than being read
            // as false.
            if (root.TryGetProperty("CalibrationFileExists", out JsonElement existsElement))
            {
                return existsElement.GetBoolean();
            }

            throw new Exception($"Error getting CalibrationFileExists from server. Response: {response.StatusCode} {responseString}");
        }
    }
}
