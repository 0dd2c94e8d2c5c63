/*
 * Names a secret's purpose, its stored path and an optional prefix.
 */
using System.Text.Json; using System.Text.Json.Nodes;
using Evribex.Core.Domain; using Evribex.Protocols;
using Evribex.Security; using Evribex.Sieve;
using Evribex.Storage;
namespace Evribex.Server.Services.ConfigAsCode;
public sealed record SecretTarget(string Purpose,string StoredPath,string Prefix="");
