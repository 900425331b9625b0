namespace PelroVik.Adapter.ECoS;

/// <summary>Observable ECoS session lifecycle event.</summary>
public sealed record ECoSSessionEvent(ECoSSessionEventKind Kind, ushort ObjectId);
