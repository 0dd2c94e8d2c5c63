using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Evribex.Server.Endpoints;

public static partial class WopiEndpoints
{
}
