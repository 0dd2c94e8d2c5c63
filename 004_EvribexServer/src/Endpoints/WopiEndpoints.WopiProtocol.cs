using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Evribex.Core.Config;
using Evribex.Core.Security;
using Evribex.Core.Storage;

namespace Evribex.Server.Endpoints;

public static partial class WopiEndpoints
{
}
