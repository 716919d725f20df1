/*
 * Declares an interface with no members, so any type implements it.
 */
namespace Mimerex.Monitoring.Protocol
{
    public interface ISessionInterface
    {
    }
}
