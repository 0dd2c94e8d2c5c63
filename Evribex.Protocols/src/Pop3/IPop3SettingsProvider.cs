/*
 * Exposes current POP3 runtime settings through Current and a Changed event for subscribers.
 */
using Evribex.Core.Domain;

namespace Evribex.Protocols.Pop3
{
    public interface IPop3SettingsProvider
    {
        Pop3RuntimeSettings Current { get; }
        event Action? Changed;
    }
}
