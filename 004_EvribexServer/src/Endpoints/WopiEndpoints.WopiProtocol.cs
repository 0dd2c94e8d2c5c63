using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Evribex.Core.Config;
using Evribex.Core.Data;
using Evribex.Core.Security;
using Evribex.Core.Storage;
using Evribex.Core.Dto;
using Evribex.Protocols.P2p;

namespace Evribex.Server.Endpoints;

public static partial class WopiEndpoints
{
}
