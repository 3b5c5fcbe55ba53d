/*
 * Exposes a session's list of message strings through a read-only property.
 */
using System.Collections.Generic;

namespace Welvilor.Utilities
{
    public interface ICeliumServerSession
    {
        List<string> Messages { get; }
    }
}
