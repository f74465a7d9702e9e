/*
 * HTTP endpoints under api/flow call FlowService for each step and answer with the refreshed
 * snapshot. Errors become problem responses with status 500. Payment errors and typed 3-D Secure
 * errors are the exception, since they carry their own status codes.
 */
using System.Net;
using Meldaren.Payments.Example.Configuration;
using Meldaren.Payments.Example.Flow;
using Meldaren.Payments.Example.Services.Http;
using Microsoft.AspNetCore.Mvc;

namespace Meldaren.Payments.Example.Controllers;

[ApiController]
[Route("api/flow")]
public sealed partial class FlowController : ControllerBase
{
	[HttpPost("start")]
	public async Task<ActionResult<FlowSnapshotDto>> StartFlow(CancellationToken cancellationToken)
	{
		try
		{
			await FlowService.InitializeAsync(cancellationToken);
			return Ok(FlowService.ToDto(BaseUrl));
		}
		catch (Exception ex)
		{
			return Problem(
				detail: ex.Message,
				title: "Flow start failed",
				statusCode: 500);
		}
	}

	[HttpGet]
	public ActionResult<FlowSnapshotDto> GetFlow() => Ok(FlowService.ToDto(BaseUrl));

	[HttpPost("payment")]
	public async Task<ActionResult<FlowSnapshotDto>> RunPayment([FromBody] PaymentRequestDto request, CancellationToken cancellationToken)
	{
		if (request is null)
		{
			return BadRequest("Payment request payload is required.");
		}

		try
		{
			await FlowService.RunPaymentAsync(request, BaseUrl, cancellationToken);
			return Ok(FlowService.ToDto(BaseUrl));
		}
		catch (PaymentGuideException paymentEx)
		{
			_logger.LogWarning(paymentEx, "Payment API returned non-success response.");

			var correlationId = HttpContext.TraceIdentifier;
			// Falls back to a fixed path when no quote or pay URL is available, so the error
			// payload names an endpoint in every case.
			var endpoint = _flowState.PricingQuote?.BestOption?.ActionUrls?.Pay ?? "/sitereports/api/payment/payInvoices";

			// A payment exception that carries status 200 is still answered with a normal
			// snapshot.
			if (paymentEx.StatusCode == HttpStatusCode.OK)
			{
				return Ok(FlowService.ToDto(BaseUrl));
			}

			Response.StatusCode = (int)paymentEx.StatusCode;

			var snapshot = FlowService.ToDto(BaseUrl);

			// The body pairs the upstream status, message and raw content with the request's trace
			// identifier and the current snapshot.
			var payload = new PaymentErrorResponseDto(
				StatusCode: paymentEx.StatusCode,
				Message: paymentEx.Message,
				RawResponse: paymentEx.ResponseContent,
				Step: HasSelectedChallenge ? 2 : 1,
				Endpoint: endpoint,
				CorrelationId: correlationId,
				State: snapshot);

			return new JsonResult(payload, SerializerOptions)
			{
				StatusCode = (int)paymentEx.StatusCode,
				ContentType = "application/json"
			};
		}
		catch (Exception ex)
		{
			return Problem(
				detail: ex.Message,
				title: "Payment execution failed",
				statusCode: 500);
		}
	}

	[HttpPost("wallet")]
	public async Task<ActionResult<FlowSnapshotDto>> RunWallet([FromBody] WalletRequestDto request, CancellationToken cancellationToken)
	{
		if (request is null)
		{
			return BadRequest("Wallet request payload is required.");
		}

		try
		{
			// The token is trimmed. A missing token stays null, which RunWalletSampleAsync
			// rejects, and the catch below turns that into a 500 problem.
			var token = request.PaymentToken?.Trim();
			_ = await FlowService.RunWalletSampleAsync(token, BaseUrl, cancellationToken);
			return Ok(FlowService.ToDto(BaseUrl));
		}
		catch (Exception ex)
		{
			return Problem(
				detail: ex.Message,
				title: "Wallet request failed",
				statusCode: 500);
		}
	}

	[HttpPost("three-ds")]
	public async Task<ActionResult<FlowSnapshotDto>> SubmitThreeDsResponse([FromBody] ManualThreeDsRequest request, CancellationToken cancellationToken)
	{
		if (request is null)
		{
			return BadRequest("3DS payload is required.");
		}

		try
		{
			// No id is supplied, so this completes the first pending challenge, whichever that is.
			var pending = FlowService.GetPendingChallenge();

			if (pending is null)
			{
				return BadRequest("No 3DS challenge is currently awaiting a response.");
			}

			// An unknown id makes CompleteThreeDsAsync throw InvalidOperationException, which ends
			// in the generic 500 branch.
			var result = await FlowService.CompleteThreeDsAsync(pending.Id, request.Response, BaseUrl, cancellationToken);
			return Ok(FlowService.ToDto(BaseUrl));
		}
		catch (ThreeDsNotFoundException tdsEx)
		{
			// Typed 3-D Secure failures pass their own status code through to the problem
			// response.
			return Problem(
				detail: tdsEx.Message,
				title: "Threee DS Request Failed",
				statusCode: (int)tdsEx.StatusCode);
		}
		catch (ThreeDsException tdsEx)
		{
			return Problem(
				detail: tdsEx.Message,
				title: "Threee DS Request Failed",
				statusCode: (int)tdsEx.StatusCode);
		}
		catch (Exception ex)
		{
			return Problem(
				detail: ex.Message,
				title: "Threee DS Request Failed",
				statusCode: 500);
		}
	}
}
