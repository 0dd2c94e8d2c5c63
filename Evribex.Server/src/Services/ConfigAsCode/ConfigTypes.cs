using System.Text.Json.Nodes;

namespace Evribex.Server.Services.ConfigAsCode;
