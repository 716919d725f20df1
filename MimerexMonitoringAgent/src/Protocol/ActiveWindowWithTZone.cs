/*
 * Declares an empty serializable class with no fields to serialize.
 */
using System;

namespace Mimerex.Monitoring.Protocol
{
    [Serializable]
    public class ActiveWindowWithTZone
    {
    }
}
