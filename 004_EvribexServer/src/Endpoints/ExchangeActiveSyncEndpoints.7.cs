namespace Evribex.Server.Endpoints;

public static partial class ExchangeActiveSyncEndpoints
{
}
