/*
 * Checks a reCAPTCHA token by posting it with the stored secret to VerifyUrl and reading the JSON
 * reply. Initialize sets the secret, which every later call shares, as they share the single
 * HttpClient. For version "v3" the reply must also carry a score of at least 0.5 and the action
 * "login". Any other version only needs the success flag.
 */
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;

using Newtonsoft.Json;
using System;

namespace GALREVAN.Identity.Business.Helpers
{
    public static class ReCaptchaUtils
    {
        private class ReCaptchaResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("score")]
            public float Score { get; set; }
            [JsonProperty("action")]
            public string? Action { get; set; }
            [JsonProperty("challenge_ts")]
            public DateTime ChallengeTimestamp { get; set; }
            [JsonProperty("hostname")]
            public string? Hostname { get; set; }
            [JsonProperty("error-codes")]
            public List<string>? ErrorCodes { get; set; }
        }

        /// <summary>
        /// One client is reused across all calls rather than one being created per request.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient();
        private static string? _secretKey;
        private static readonly string _expectedAction = "login";
        /// <summary>The verify address; the caller may point it elsewhere.</summary>
        public static string VerifyUrl { get; set; } = "https://www.google.com/recaptcha/api/siteverify";

        public static void Initialize(string secretKey)
        {
            _secretKey = secretKey;
        }

        public static async Task<bool> VerifyRecaptcha(string token, string? version)
        {
            var values = new[]
            {
                new KeyValuePair<string, string>("secret", _secretKey!),
                new KeyValuePair<string, string>("response", token)
            };

            var response = await _client.PostAsync(VerifyUrl, new FormUrlEncodedContent(values));
            // A non-success HTTP status counts as a failed check and raises no exception.
            if (!response.IsSuccessStatusCode) return false;

            var responseString = await response.Content.ReadAsStringAsync();
            var recaptchaResponse = JsonConvert.DeserializeObject<ReCaptchaResponse>(responseString);

            // A v3 reply with success true, score 0.4 and action "login" fails on the score. The
            // same reply with score 0.7 passes.
            if (version == "v3")
            {
                return recaptchaResponse!.Success &&
                       recaptchaResponse.Score >= 0.5f &&
                       recaptchaResponse.Action == _expectedAction;
            }

            return recaptchaResponse!.Success;
        }
    }

}
