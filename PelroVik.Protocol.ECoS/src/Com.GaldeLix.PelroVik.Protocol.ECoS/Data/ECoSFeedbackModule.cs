using System.Collections.Generic;

namespace PelroVik.Protocol.ECoS
{
    /// <summary>
    ///     Represents a feedback module of an ESU ECoS
    /// </summary>
    public sealed record ECoSFeedbackModule(ushort ObjectId, int Ports, ulong State, IReadOnlyList<ECoSRailCom> RailCom, IReadOnlyList<ECoSOption> AdditionalOptions);
}
