/*
 * Holds the shared part of a partial API controller: the flow service, flow state and logger
 * arrive through the constructor and are kept in read-only fields. Helpers derive the current
 * request's base URL and report whether the flow service holds a pending 3-D Secure challenge.
 */
using System.Text.Json;
using Meldaren.Payments.Example.Flow;
using Microsoft.AspNetCore.Mvc;

namespace Meldaren.Payments.Example.Controllers;

public sealed partial class FlowController : ControllerBase
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading JSON.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    private readonly FlowService _flowService;
    private readonly FlowState _flowState;
    private readonly ILogger<FlowController> _logger;

    public FlowController(FlowService flowService, FlowState flowState, ILogger<FlowController> logger)
    {
        _flowService = flowService;
        _flowState = flowState;
        _logger = logger;
    }

    private FlowService FlowService => _flowService;

    /// <summary>
    /// Recomputed on every read from the current request, so it can only be used while an
    /// HttpContext is present.
    /// </summary>
    private string BaseUrl => BuildBaseUrl();

    /// <summary>
    /// True while a 3-D Secure challenge is waiting for the browser.
    /// </summary>
    private bool HasSelectedChallenge => _flowService.GetPendingChallenge() is not null;

    private string BuildBaseUrl()
    {
        var request = HttpContext.Request;
        return $"{request.Scheme}://{request.Host}{request.PathBase}";
    }
}
