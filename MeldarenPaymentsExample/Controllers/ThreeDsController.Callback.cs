/*
 * Receives the browser post-back at the end of a 3-D Secure challenge and takes the challenge
 * response from the form fields or from the raw body. It passes that response to the flow service
 * to finish the challenge. It then returns a small HTML page whose script posts a message with the
 * outcome to the opener window or parent frame, targeting only the page's own origin, and then
 * closes the window.
 */
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using Meldaren.Payments.Example.Flow;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;

namespace Meldaren.Payments.Example.Controllers;

public sealed partial class ThreeDsController : ControllerBase
{
    private readonly FlowService _flowService;

    public ThreeDsController(FlowService flowService)
    {
        _flowService = flowService;
    }

    private FlowService FlowService => _flowService;

    private string BaseUrl => BuildBaseUrl();

    /// <summary>
    /// Page shown when no pending challenge matches the requested id.
    /// </summary>
    private static string BuildFallback3DsAcsHtml() =>
        "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>No 3DS challenge</title></head>" +
        "<body><p>No 3DS challenge is pending for this id. You can close this window.</p></body></html>";

    [HttpPost("/3ds/callback")]
    public async Task<ActionResult> Callback([FromQuery] Guid challengeId, [FromQuery] string? step, CancellationToken cancellationToken)
    {
        // The snapshot is taken before the challenge is completed, so its pending challenge is the
        // one as it stood before this callback. A step from the snapshot is lower-cased; a step
        // from the query is used as given, and "payment" is used when neither exists.
        var snapshot = _flowService.ToDto(BuildBaseUrl());
        var stepName = step ?? snapshot.PendingChallenge?.Step.ToLowerInvariant() ?? "payment";

        IFormCollection? form = null;
        if (Request.HasFormContentType)
        {
            form = await Request.ReadFormAsync(cancellationToken).ConfigureAwait(false);
        }

        // Form content and a raw body are exclusive: the body is read as text only when the
        // request is not a form, so at most one of form and rawBody carries data.
        var rawBody = string.Empty;
        if (!Request.HasFormContentType)
        {
            using var reader = new StreamReader(Request.Body);
            rawBody = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        }

        var payload = ExtractPayload(rawBody, form);

        // A missing payload is passed on as an empty string. The returned challenge is the state
        // after completion, and hasPending below comes from it rather than from the earlier
        // snapshot.
        var (completed, challenge) = await _flowService.CompleteThreeDsAsync(challengeId, payload ?? string.Empty, BuildBaseUrl(), cancellationToken).ConfigureAwait(false);
        var status = completed
            ? "3DS details captured. You can close this window."
            : "Unable to process 3DS response. You can close this window.";

        var hasPending = challenge is not null;
        // A blank payload becomes a JavaScript null. Any other payload is JavaScript-encoded, so
        // quotes and angle brackets cannot end the single-quoted literal it is placed in.
        var encodedPayload = string.IsNullOrWhiteSpace(payload)
            ? null
            : JavaScriptEncoder.Default.Encode(payload);

        var html = new StringBuilder();
        html.AppendLine("<!doctype html>");
        html.AppendLine("<html lang=\"en\"><head><meta charset=\"utf-8\"><title>Meldaren 3DS Callback</title></head><body>");
        html.AppendLine($"<p>{WebUtility.HtmlEncode(status)}</p>");
        html.AppendLine("<script>");
        html.Append("const msg = { challengeId: '");
        // A Guid prints as hex digits and hyphens only, so it needs no encoding inside the quotes.
        html.Append(challengeId);
        html.Append("', step: '");
        html.Append(JavaScriptEncoder.Default.Encode(stepName));
        html.Append("', pendingChallenge: ");
        html.Append(hasPending ? "true" : "false");
        html.Append(", completed: ");
        html.Append(completed ? "true" : "false");
        html.Append(", threeDSecureChallengeResponse: ");
        html.Append(encodedPayload is null ? "null" : "'" + encodedPayload + "'");
        html.AppendLine(" };");
        html.AppendLine("if (window.opener) { window.opener.postMessage(msg, window.location.origin); }");
        html.AppendLine("if (window.parent && window.parent !== window) { window.parent.postMessage(msg, window.location.origin); }");
        html.AppendLine("window.close();");
        html.AppendLine("</script>");
        html.AppendLine("</body></html>");

        return Content(html.ToString(), "text/html", Encoding.UTF8);
    }

    /// <summary>
    /// Checks sources in a fixed order and returns the first non-blank match. Form fields come
    /// first, in the order cres, PaRes, threeDSResponse. Next come url-encoded pairs in the body,
    /// where cres or PaRes in any letter case counts and the first such pair wins. Last comes the
    /// whole body as it stands. For form requests the body is empty, so the result is null when
    /// none of the three fields has a value.
    /// </summary>
    private static string? ExtractPayload(string body, IFormCollection? form)
    {
        if (form is not null)
        {
            if (form.TryGetValue("cres", out StringValues cres) && !string.IsNullOrWhiteSpace(cres))
            {
                return cres!;
            }

            if (form.TryGetValue("PaRes", out StringValues paRes) && !string.IsNullOrWhiteSpace(paRes))
            {
                return paRes!;
            }

            if (form.TryGetValue("threeDSResponse", out StringValues threeDs) && !string.IsNullOrWhiteSpace(threeDs))
            {
                return threeDs!;
            }
        }

        if (!string.IsNullOrWhiteSpace(body))
        {
            var pairs = body.Split('&', StringSplitOptions.RemoveEmptyEntries);
            foreach (var pair in pairs)
            {
                // Splitting at the first '=' only keeps later '=' characters in the value. For
                // example, "PaRes=ab%2Bc==" yields "ab+c==" after decoding; a pair with no '=' has
                // length 1 and is skipped.
                var kvp = pair.Split('=', 2);
                if (kvp.Length == 2 && kvp[0].Equals("cres", StringComparison.OrdinalIgnoreCase))
                {
                    return WebUtility.UrlDecode(kvp[1]);
                }

                if (kvp.Length == 2 && kvp[0].Equals("PaRes", StringComparison.OrdinalIgnoreCase))
                {
                    return WebUtility.UrlDecode(kvp[1]);
                }
            }
        }

        // A body with no cres or PaRes pair, such as a JSON document, is returned unchanged.
        return string.IsNullOrWhiteSpace(body) ? null : body;
    }

    private string BuildBaseUrl()
    {
        var request = HttpContext.Request;
        return $"{request.Scheme}://{request.Host}{request.PathBase}";
    }
}
