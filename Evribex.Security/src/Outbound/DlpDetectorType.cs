/*
 * Kinds of outbound DLP detectors, written to JSON as their names.
 */
using System.Text.Json.Serialization;

namespace Evribex.Security.Outbound;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DlpDetectorType
{
    Iban,
    CreditCard,
    GermanTaxId,
    SecretsAndKeys,
    CustomRegex,
    CustomKeywords
}
