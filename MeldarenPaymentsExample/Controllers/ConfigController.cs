/*
 * Returns the flow's configuration values to the front end as one JSON object on GET api/config.
 */
using Meldaren.Payments.Example.Configuration;
using Meldaren.Payments.Example.Models.Constants;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace Meldaren.Payments.Example.Controllers;

[ApiController]
[Route("api/config")]
public sealed partial class ConfigController : ControllerBase
{
    public ConfigController(IOptions<PaymentGuideOptions> options)
    {
        Options = options.Value.Flow;
    }

    private FlowDefaults Options { get; }

    /// <summary>
    /// The default provider key is a fixed constant and is not read from the options.
    /// </summary>
    [HttpGet]
    public ActionResult<object> Get() => new
    {
        SiteId = Options.SiteId,
        MemberTypeTagKey = Options.MemberTypeTagKey,
        MembershipDurationTagKey = Options.MembershipDurationTagKey,
        MembershipDurationFilter = Options.MembershipDurationFilter,
        MembershipTypeTagKey = Options.MembershipTypeTagKey,
        AutoSetQuoteStartDate = Options.Pricing.AutoSetStartDate,
        QuoteStartDateOffsetDays = Options.Pricing.StartDateOffsetDays,
        DefaultProviderKey = PaymentProviderKeys.NuveiV2
    };
}
