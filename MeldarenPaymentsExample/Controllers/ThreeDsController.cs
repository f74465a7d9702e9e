/*
 * Serves the browser pages for the 3-D Secure step. GET /3ds/challenge renders a form holding the
 * pending challenge's fields. Submitting that form posts to /3ds/callback, which reads the posted
 * response and hands it to FlowService.CompleteThreeDsAsync before showing a completion page. Both
 * pages are built as HTML strings in code. An unknown challenge id, or a challenge without a URL,
 * gets a fallback page instead of the form.
 */
using System;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using Meldaren.Payments.Example.Configuration;
using Meldaren.Payments.Example.Flow;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Meldaren.Payments.Example.Controllers;

[ApiController]
public sealed partial class ThreeDsController : ControllerBase
{
    [HttpGet("/3ds/challenge")]
    public ActionResult Challenge([FromQuery] Guid challengeId)
    {
        // The lookup does not remove the challenge, so reloading this page renders the same form
        // until the callback completes it.
        var challenge = FlowService.GetPendingChallenge(challengeId);

        // A blank challenge URL counts as missing and also gets the fallback page.
        if (challenge is null || string.IsNullOrWhiteSpace(challenge.ChallengeUrl))
        {
            return Content(BuildFallback3DsAcsHtml(), "text/html");
        }

        // Each field becomes one hidden input on its own line. Keys and values are HTML-encoded
        // first, so a quote or angle bracket in field data is written as an entity rather than
        // closing the attribute.
        var encodedFields = string.Join(Environment.NewLine,
            challenge.Fields.Select(pair =>
                $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(pair.Key)}\" value=\"{WebUtility.HtmlEncode(pair.Value)}\" />"));

        // The $$ raw string interpolates only doubled braces, so the single braces of the CSS
        // rules stay literal. The form posts to the relative URL callback, which the browser
        // resolves against /3ds/challenge to /3ds/callback. It carries the challenge id and
        // step=challenge in the query and does not post to ChallengeUrl.
        var html = $$"""
                                     <!DOCTYPE html>
                                     <html lang="en">
                                     <head>
                                         <meta charset="utf-8" />
                                         <meta name="viewport" content="width=device-width, initial-scale=1" />
                                         <title>Complete 3DS</title>
                                         <style>
                                             body { font-family: "Inter", "Segoe UI", system-ui; background: #f8fafc; color: #0f172a; display: flex; align-items: center; justify-content: center; min-height: 100vh; margin: 0; padding: 1.5rem; }
                                             .shell { max-width: 600px; background: rgba(255,255,255,0.94); padding: 2.6rem; border-radius: 18px; box-shadow: 0 22px 48px -22px rgba(15, 23, 42, 0.35); border: 1px solid rgba(148,163,184,0.32); text-align: center; }
                                             heading { font-weight: 700; font-size: 1.3rem; margin-bottom: 1rem; }
                                             p { margin: 1.2rem 0; line-height: 1.6; color: #334155; }
                                             button { padding: 0.9rem 2.1rem; border-radius: 999px; border: none; background: linear-gradient(135deg, #22c55e, #16a34a); color: white; font-size: 1.05rem; cursor: pointer; font-weight: 600; box-shadow: 0 12px 28px -10px rgba(34, 197, 94, 0.7); }
                                             button:hover { filter: brightness(1.02); box-shadow: 0 14px 32px -10px rgba(34, 197, 94, 0.82); }
                                         </style>
                                     </head>
                                     <body>
                                         <div class="shell">
                                             <heading>Submit 3DS Challenge</heading>
                                             <p>This step mirrors hosted 3DS flows. Submit the challenge request below to continue the workflow.</p>
                                             <form method="post" action="callback?challengeId={{WebUtility.UrlEncode(challengeId.ToString())}}&step=challenge">
                                                 {{encodedFields}}
                                                 <button type="submit">Complete Challenge</button>
                                             </form>
                                         </div>
                                     </body>
                                     </html>
                                     """;

        return Content(html, "text/html");
    }
}
