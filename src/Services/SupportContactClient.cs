/*
 * Submits a support message as two form POSTs to the site's admin-ajax endpoint: the first asks
 * for a nonce, and the second sends the form fields together with that nonce. SendAsync returns
 * null on success, returns the server's message when the server reports a failure with text, and
 * throws in every other case. Both requests go through PostAsync and share one static HttpClient,
 * which follows no redirects, keeps no cookies and times out after 15 seconds.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace ZenbeTro.Services
{
    // Sends Support contact forms through WordPress's form handler.
    internal static class SupportContactClient
    {
        private const string Site = "https://vendor-site.example";
        /// <summary>
        /// Because redirects are not followed, a 3xx reply reaches PostAsync as it is. PostAsync
        /// then rejects it because its status is below 400.
        /// </summary>
        private static readonly HttpClient Client = new(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        }) { Timeout = TimeSpan.FromSeconds(15) };

        internal static async Task<string> SendAsync(string name, string email, string message)
        {
            var nonce = await PostAsync(new()
            {
                ["action"] = "sysanix_contact_nonce"
            });
            // The first reply counts only when Success is exactly true and a nonce is present. A
            // null Success, a missing data object or an empty nonce all stop the send before the
            // form is posted.
            if (nonce.Success != true || string.IsNullOrEmpty(nonce.Data?.Nonce))
                throw new HttpRequestException("Contact form nonce unavailable");

            var reply = await PostAsync(new()
            {
                ["action"] = "sysanix_contact_form",
                ["_nonce"] = nonce.Data.Nonce,
                ["_wp_http_referer"] = "/contact-us/",
                ["website_url"] = "",
                ["contact_name"] = name,
                ["contact_email"] = email,
                ["contact_subject"] = "",
                ["contact_message"] = message
            });

            // A null result means the message was accepted. Callers tell success from failure by
            // checking for null.
            if (reply.Success == true)
                return null;
            // A false Success with a non-blank message is returned to the caller rather than
            // thrown. A false Success with no message falls through to the exception below.
            if (reply.Success == false && !string.IsNullOrWhiteSpace(reply.Data?.Message))
                return reply.Data.Message;

            throw new HttpRequestException("Invalid contact form response");
        }

        private static async Task<Reply> PostAsync(System.Collections.Generic.Dictionary<string, string> fields)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                Site + "/wp-admin/admin-ajax.php");
            // The fields are sent as application/x-www-form-urlencoded, so the empty fields are
            // still sent, with empty values.
            request.Content = new FormUrlEncodedContent(fields);
            request.Headers.Accept.ParseAdd("application/json");
            request.Headers.Add("Origin", Site);
            request.Headers.Referrer = new Uri(Site + "/contact-us/");
            using var response = await Client.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            var reply = JsonSerializer.Deserialize<Reply>(body);
            // A body that deserializes to null always throws. A non-success status throws unless
            // it is 4xx or 5xx and the body says success is false. For example, 403 with
            // {"success":false} is returned, while 302, or 500 with success true, throws.
            if (reply is null || (!response.IsSuccessStatusCode &&
                (response.StatusCode < System.Net.HttpStatusCode.BadRequest ||
                reply.Success != false)))
                throw new HttpRequestException("Invalid contact form response");
            return reply;
        }

        private sealed record Reply(
            [property: JsonPropertyName("success")] bool? Success,
            [property: JsonPropertyName("data")] ReplyData Data);

        private sealed record ReplyData(
            [property: JsonPropertyName("nonce")] string Nonce,
            [property: JsonPropertyName("message")] string Message);
    }
}
