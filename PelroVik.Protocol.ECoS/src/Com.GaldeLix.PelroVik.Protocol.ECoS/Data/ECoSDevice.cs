using System;
using System.Collections.Generic;

namespace PelroVik.Protocol.ECoS
{
    /// <summary>
    ///     Represents a device of an ESU ECoS
    /// </summary>
    public sealed record ECoSDevice(ushort ObjectId, string Name, string Type, string SerialNumber, IReadOnlyList<ECoSOption> Options);
}
