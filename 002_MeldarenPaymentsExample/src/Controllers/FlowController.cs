using Meldaren.Payments.Example.Flow;
using Microsoft.AspNetCore.Mvc;

namespace Meldaren.Payments.Example.Controllers;

[ApiController]
[Route("api/flow")]
public sealed class FlowController : ControllerBase
{
    private readonly FlowService _flowService;

    public FlowController(FlowService flowService)
    {
        _flowService = flowService;
    }

    [HttpPost("start")]
    public async Task<ActionResult<FlowSnapshotDto>> StartFlow(CancellationToken cancellationToken)
    {
        await _flowService.InitializeAsync(cancellationToken).ConfigureAwait(false);
        // The snapshot is built after initialization, so it reflects the freshly started flow.
        return Ok(_flowService.ToDto(BuildBaseUrl()));
    }

    [HttpGet]
    public ActionResult<FlowSnapshotDto> GetFlow()
    {
        return Ok(_flowService.ToDto(BuildBaseUrl()));
    }

    [HttpPost("payment")]
    public async Task<ActionResult<FlowSnapshotDto>> RunPayment([FromBody] PaymentRequestDto? request, CancellationToken cancellationToken)
    {
        // A missing or null body still runs the payment, with an empty request rather than a
        // rejection.
        await _flowService.RunPaymentAsync(request ?? new PaymentRequestDto(), BuildBaseUrl(), cancellationToken).ConfigureAwait(false);
        return Ok(_flowService.ToDto(BuildBaseUrl()));
    }

    [HttpPost("wallet")]
    public async Task<ActionResult<FlowSnapshotDto>> RunWallet([FromBody] WalletRequestDto? request, CancellationToken cancellationToken)
    {
        await _flowService.RunWalletSampleAsync(request?.PaymentToken, BuildBaseUrl(), cancellationToken).ConfigureAwait(false);
        return Ok(_flowService.ToDto(BuildBaseUrl()));
    }

    [HttpPost("three-ds")]
    public async Task<ActionResult<FlowSnapshotDto>> SubmitThreeDsResponse([FromBody] ManualThreeDsRequest request, CancellationToken cancellationToken)
    {
        if (request is null)
        {
            return BadRequest("Request body missing.");
        }

        // Passing null asks for whichever challenge is pending, so this endpoint needs no
        // challenge id from the caller.
        var pending = _flowService.GetPendingChallenge(null);
        if (pending is null)
        {
            return BadRequest("No pending 3DS challenge.");
        }

        // A null response is sent on as an empty string, so the flow service always receives a
        // non-null value.
        await _flowService.CompleteThreeDsAsync(pending.Id, request.Response ?? string.Empty, BuildBaseUrl(), cancellationToken).ConfigureAwait(false);
        return Ok(_flowService.ToDto(BuildBaseUrl()));
    }

    /// <summary>
    /// Includes PathBase so that links built from it still resolve when the app is hosted under a
    /// sub-path.
    /// </summary>
    private string BuildBaseUrl()
    {
        var request = HttpContext.Request;
        return $"{request.Scheme}://{request.Host}{request.PathBase}";
    }
}
