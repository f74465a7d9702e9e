using System.Text.Json;
using System.Text.Json.Serialization;

namespace Meldaren.Payments.Example.Models.Payment;
