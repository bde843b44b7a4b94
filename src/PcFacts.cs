/*
 * Bundles six boolean flags into one immutable, value-compared record.
 */
using Microsoft.Win32;

namespace TellaNex
{
    /// <summary>
    /// Equality and hashing cover all six flags, so matching sets compare equal.
    /// </summary>
    public record PcFacts(bool Ssd, bool Laptop, bool Bluetooth, bool RealPrinter, bool Virtualization, bool NvidiaGpu);
}
