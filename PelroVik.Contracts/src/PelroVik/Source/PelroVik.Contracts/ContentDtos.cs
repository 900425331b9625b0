/*
 * Declares the immutable message shapes for library content, locomotive and accessory control,
 * digital systems and rolling-stock import. Request records carry caller input, and where a Dto
 * pairs with one, it adds fields such as Id, SortOrder or a nested CollectionDto. Command requests
 * are answered by result records holding a control snapshot, and update records report runtime
 * changes. Every record is sealed and positional, so it has value equality and supports `with`
 * copies, and HasNextPage is the only derived member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace PelroVik.Contracts
{
    public sealed record TrackPanelRequest(string Name);
    public sealed record SetupRequest(string Name, Guid? TrackPanelId);
    public sealed record ActivateSetupRequest(Guid SetupId);

    public sealed record LibraryDto(Guid Id, string Name, int LocomotiveCount, int FunctionCount);
    public sealed record TrackPlanDto(Guid Id, string Name);
    public sealed record TrackPanelDto(Guid Id, string Name);
    /// <summary>
    /// TrackPlanId alone has a default and sits last, so four arguments suffice and leave it null,
    /// while TrackPanelId must still be passed explicitly.
    /// </summary>
    public sealed record SetupDto(Guid Id, string Name, Guid LibraryId, Guid? TrackPanelId, Guid? TrackPlanId = null);
    /// <summary>
    /// Setup may be null, and RuntimeId and Revision are still present.
    /// </summary>
    public sealed record ActiveSetupResponse(SetupDto? Setup, Guid RuntimeId, long Revision);
    /// <summary>
    /// LocomotiveCount is a long here but an int in LibraryDto; assigning this one to an int needs
    /// a cast.
    /// </summary>
    public sealed record SystemStatus(bool IsRunning, long LocomotiveCount, int CommunicationErrors, Guid ActiveSetupId, Guid RuntimeId, long Revision, DateTimeOffset GeneratedAt);
    /// <summary>
    /// Seven leading parameters are required; CollectionId and every later string default to null
    /// and FunctionCount to 0, so a seven-argument call leaves all decoder and catalogue fields
    /// unset.
    /// </summary>
    public sealed record LocomotiveRequest(
        string Name, int Address, string Protocol, string ProtocolAddress, int SpeedMaximum, int SpeedStep, Guid LibraryId,
        Guid? CollectionId = null, string? DecoderName = null, string? DecoderDccAddress = null, string? DecoderMma = null,
        string? DecoderMmx = null, string? Railcom = null, string? Manufacturer = null, string? Article = null, string? Scale = null,
        string? EngineClass = null, string? Railway = null, int FunctionCount = 0);
    /// <summary>
    /// Equality compares LocomotiveIds by array reference, not contents; the same applies to every
    /// array and list member in these records.
    /// </summary>
    public sealed record FavoriteRequest(Guid[] LocomotiveIds);
    /// <summary>
    /// Adds Id, SortOrder and NameSort to the request's fields, swaps CollectionId for a nullable
    /// CollectionDto, and requires FunctionCount.
    /// </summary>
    public sealed record LocomotiveDto(
        Guid Id, string Name, int Address, string Protocol, string ProtocolAddress, int SpeedMaximum, int SpeedStep, Guid LibraryId, int SortOrder,
        string NameSort, CollectionDto? Collection, string? DecoderName, string? DecoderDccAddress, string? DecoderMma, string? DecoderMmx,
        string? Railcom, string? Manufacturer, string? Article, string? Scale, string? EngineClass, string? Railway, int FunctionCount);
    /// <summary>
    /// TotalCount is independent of Items, so it can differ from Items.Length.
    /// </summary>
    public sealed record LocomotivePageDto(LocomotiveDto[] Items, int TotalCount, DateTimeOffset UserStateVersion);
    public sealed record DecoderRequest(string Name, string? Article, string? DecoderName, string? DecoderDccAddress, string? DecoderMma, string? DecoderMmx, string? Railcom);
    public sealed record DecoderDto(int Kind, string? Name, string? Article, string? DccAddress, string? Mma, string? Mmx, string? Railcom, string? Notes);
    public sealed record FunctionRequest(int Number, string? Action, string? Description, string? Name, string? Shortcut,
        bool Direction, bool Momentary, bool Light, bool Discrete, bool Blinker, bool WhileDriving);
    /// <summary>
    /// Position comes first and ExtrasCount last around the fields FunctionRequest shares, so the
    /// two records deconstruct in different orders.
    /// </summary>
    public sealed record FunctionDto(int Position, int Number, string? Action, string? Description, string? Name, string? Shortcut,
        bool Direction, bool Momentary, bool Light, bool Discrete, bool Blinker, bool WhileDriving, int ExtrasCount);
    public sealed record CollectionRequest(string Name, Guid? ParentCollectionId);
    /// <summary>
    /// A null ParentCollectionId is allowed, so a collection need not have a parent.
    /// </summary>
    public sealed record CollectionDto(Guid Id, string Name, Guid? ParentCollectionId, int SortOrder, int LocomotiveCount);
    public sealed record MembershipRequest(Guid CollectionId, Guid[] LocomotiveIds);

    public sealed record MediaDto(Guid Id, string FileName, string MimeType, long Size, DateTimeOffset CreatedAt);
    public sealed record MediaLimitsDto(int AcceptedFileKilobytes, int StoredFileKilobytes);
    /// <summary>
    /// Id is an int, not a Guid, and every other member may be null, Updated included.
    /// </summary>
    public sealed record LocomotiveDatabaseImageDto(
        int Id,
        string? Url,
        string? Title,
        string? Maker,
        string? MakerId,
        string? Scale,
        string? TrainClass,
        string? Railway,
        DateTime? Updated,
        string? Article);

    /// <summary>
    /// Items may be null instead of empty, and no rule links Total with ApproximateTotal.
    /// </summary>
    public sealed record LocomotiveDatabaseSearchDto(
        LocomotiveDatabaseImageDto[]? Items,
        int Total,
        int ApproximateTotal,
        int Page,
        int TotalPages,
        string? Query,
        int SearchTimeMs)
    {
        /// <summary>
        /// Evaluated on each access: Page 1 with TotalPages 2 is true, Page 2 of 2 is false, and
        /// TotalPages 0 is false for any Page of 0 or more.
        /// </summary>
        public bool HasNextPage => Page < TotalPages;
    }

    public sealed record LocomotiveDatabaseFacetDto(
        string Value,
        int Count,
        string? MakerId);
    public sealed record LocomotiveDatabaseImageRequest(int ImageId, int? MediaLimit);

    /// <summary>
    /// Like FunctionRequest, but Name is required and first, and there is no Position.
    /// </summary>
    public sealed record FunctionTemplateRequest(
        string Name,
        int Number,
        string? Action,
        string? Description,
        string? Shortcut,
        bool Direction,
        bool Momentary,
        bool Light,
        bool Discrete,
        bool Blinker,
        bool WhileDriving);

    /// <summary>
    /// Only Id is added in front of the request's fields, whose order stays the same.
    /// </summary>
    public sealed record FunctionTemplateDto(
        Guid Id,
        string Name,
        int Number,
        string? Action,
        string? Description,
        string? Shortcut,
        bool Direction,
        bool Momentary,
        bool Light,
        bool Discrete,
        bool Blinker,
        bool WhileDriving);

    public sealed record ApplyFunctionTemplateRequest(Guid LocomotiveId, Guid FunctionId);

    /// <summary>
    /// Desired and effective speed are separate values, each with its own update timestamp.
    /// Throttle, direction and general locks each pair a flag with a nullable holder, and nothing
    /// forces a holder when the flag is set.
    /// </summary>
    public sealed record ControlSnapshot(
        Guid RuntimeId,
        Guid LibraryId,
        Guid LocomotiveId,
        Guid? ThrottleGroupId,
        int DesiredSpeed,
        int EffectiveSpeed,
        int Direction,
        bool ThrottleLockActive,
        string? SpeedLockHolder,
        bool DirectionLockActive,
        string? DirectionLockHolder,
        IReadOnlyList<FunctionStateDto> FunctionStates,
        bool Locked,
        string? LockHolder,
        bool IsConsist,
        IReadOnlyList<ConsistMemberStateDto> ConsistMembers,
        DateTimeOffset DesiredUpdatedAt,
        DateTimeOffset EffectiveUpdatedAt);

    /// <summary>
    /// FunctionActive is nullable, so an update need not state a function value; the record leaves
    /// it to Kind which fields are meaningful.
    /// </summary>
    public sealed record LocomotiveRuntimeUpdate(
        RuntimeUpdateKind Kind,
        Guid LocomotiveId,
        Guid? ExposedLocomotiveId,
        int DesiredSpeed,
        int EffectiveSpeed,
        int Direction,
        int FunctionNumber,
        bool? FunctionActive,
        string? Actor);

    /// <summary>
    /// All fields exist for every Kind; SourceLocomotiveId and Actor are the only nullable ones.
    /// </summary>
    public sealed record ControlCommandRequest(
        ControlCommandKind Kind,
        int Value,
        int FunctionNumber,
        bool Active,
        Guid? SourceLocomotiveId,
        string? Actor);

    /// <summary>
    /// Accepted and Kind are separate fields that the record does not reconcile; Snapshot,
    /// LockHolder and Reason can each be null.
    /// </summary>
    public sealed record ControlCommandResult(
        bool Accepted,
        ControlCommandResultKind Kind,
        ControlSnapshot? Snapshot,
        string? LockHolder,
        string? Reason);

    public sealed record ThrottleWorkspaceData(IReadOnlyList<RunningGroupSnapshot> Groups);

    public sealed record SimulatorExternalState(Guid DigitalSystemId, Guid LocomotiveId, int Address, int Function, bool Active);

    /// <summary>
    /// CollectionId, X and Y must be supplied even as null; DigitalStateMappings alone is optional.
    /// </summary>
    public sealed record AccessoryRequest(
        string Name, string Kind, int Address, string Protocol, string ProtocolAddress,
        string State, Guid LibraryId, Guid? CollectionId, int? X, int? Y,
        AccessoryStateDigitalMappingDto[]? DigitalStateMappings = null);
    /// <summary>
    /// DigitalStateMappings is a required non-nullable array here, unlike the nullable request
    /// field.
    /// </summary>
    public sealed record AccessoryDto(
        Guid Id, string Name, string Kind, int Address, string Protocol, string ProtocolAddress,
        string State, Guid LibraryId, int SortOrder, string NameSort, CollectionDto? Collection, int? X, int? Y,
        AccessoryStateDigitalMappingDto[] DigitalStateMappings);
    public sealed record AccessoryCatalogDto(string Kind, string Article, string? Manufacturer, string? Name, int Addresses, int States, string? Notes);
    /// <summary>
    /// The request's Id may be null; AccessoryRouteDto requires it and adds LibraryId.
    /// </summary>
    public sealed record AccessoryRouteRequest(Guid? Id, string Name, AccessoryRouteStepRequest[] Steps);
    public sealed record AccessoryRouteDto(Guid Id, Guid LibraryId, string Name, AccessoryRouteStepDto[] Steps);
    public sealed record AccessoryControlSnapshot(Guid RuntimeId, Guid LibraryId, AccessoryDto[] Accessories, AccessoryRouteDto[] Routes);
    public sealed record AccessoryRuntimeUpdate(Guid AccessoryId, string State, string Actor);
    public sealed record AccessoryCommandRequest(Guid AccessoryId, string State, string Actor);
    public sealed record AccessoryRouteExecutionRequest(Guid RouteId, Guid? Id, string Actor);
    public sealed record AccessoryRouteExecution(Guid Id, Guid RouteId, Guid LibraryId, int CurrentStep, string Status, string? Message, string Actor, DateTimeOffset UpdatedAt);
    public sealed record SimulatorAccessoryState(Guid DigitalSystemId, Guid AccessoryId, int Address, string State);

    public sealed record SimulatorAccessoryFailure(Guid DigitalSystemId, Guid AccessoryId, string State);

    public sealed record TrackPanelDrawingDto(Guid Id, Guid PanelId, Guid LibraryId, StructureElementDto[] Elements);
    public sealed record SaveTrackPanelRequest(Guid? Id, Guid PanelId, StructureElementRequest[] Elements);

    /// <summary>
    /// Kind, Name, Host, Port and SoftwareId are required. The interval default is a compile-time
    /// constant from DigitalSystemTiming, and C# copies it into callers when they are compiled.
    /// </summary>
    public sealed record DigitalSystemRequest(
        string Kind,
        string Name,
        string? Host,
        int Port,
        string SoftwareId,
        int? PowerMilliAmperes = null,
        string? SystemName = null,
        string? FirmwareVersion = null,
        string? ConnectionMode = null,
        string? DiscoveryStatus = null,
        string? DiscoveredAddress = null,
        Guid? LinkedDigitalSystemId = null,
        int TurnoutCommandIntervalMilliseconds = DigitalSystemTiming.DefaultTurnoutCommandIntervalMilliseconds);
    public sealed record TurnoutCommandIntervalRequest(int Milliseconds);
    public sealed record DigitalSystemEnabledRequest(bool Enabled);
    /// <summary>
    /// The state and status fields are free strings; capability flags, IsPrimary and SortOrder come
    /// with each system.
    /// </summary>
    public sealed record DigitalSystemDto(
        Guid Id,
        string Kind,
        string Name,
        string? Host,
        int Port,
        string SoftwareId,
        bool Enabled,
        string ConnectionState,
        string OperationState,
        string Status,
        string Message,
        string Details,
        int? PowerMilliAmperes,
        string? SystemName,
        string? FirmwareVersion,
        string? ConnectionMode,
        string? DiscoveryStatus,
        string? DiscoveredAddress,
        Guid? LinkedDigitalSystemId,
        string? LinkedDigitalSystemName,
        bool CanControlLocomotives,
        bool CanControlAccessories,
        bool CanControlPower,
        bool CanImportRollingStock,
        bool CanDiscoverNetwork,
        int TurnoutCommandIntervalMilliseconds,
        bool IsPrimary,
        int SortOrder);
    public sealed record SetupDigitalSystemRequest(Guid LibraryId, int Priority);
    public sealed record SetupDigitalSystemDto(Guid DigitalSystemId, string Kind, string Name, int Priority);
    /// <summary>
    /// No member is optional, and LibraryId alone may be null; the Dto makes it required and
    /// prefixes Id and LocomotiveId.
    /// </summary>
    public sealed record LocomotiveDigitalBindingRequest(Guid DigitalSystemId, Guid? LibraryId, string ObjectId, int Address, string Protocol, string ProtocolAddress, int SpeedMaximum, int SpeedStep, int Direction, int FunctionUsability, int SpeedStepConversion, int ScaleKmh, int ScaleSpeed);
    public sealed record LocomotiveDigitalBindingDto(Guid Id, Guid LocomotiveId, Guid DigitalSystemId, Guid LibraryId, string ObjectId, int Address, string Protocol, string ProtocolAddress, int SpeedMaximum, int SpeedStep, int Direction, int FunctionUsability, int SpeedStepConversion, int ScaleKmh, int ScaleSpeed);
    /// <summary>
    /// SupportedStates is the int value of a DigitalAccessoryStateFlags member and defaults to
    /// All's value; mappings default to null.
    /// </summary>
    public sealed record AccessoryDigitalBindingRequest(
        Guid DigitalSystemId,
        Guid? LibraryId,
        string ObjectId,
        int Address,
        string Kind,
        string Protocol,
        string ProtocolAddress,
        string State,
        int SupportedStates = (int)DigitalAccessoryStateFlags.All,
        AccessoryStateDigitalMappingDto[]? DigitalStateMappings = null);
    public sealed record AccessoryDigitalBindingDto(
        Guid Id,
        Guid AccessoryId,
        Guid DigitalSystemId,
        Guid LibraryId,
        string ObjectId,
        int Address,
        string Kind,
        string Protocol,
        string ProtocolAddress,
        string State,
        int SupportedStates,
        AccessoryStateDigitalMappingDto[] DigitalStateMappings);
    public sealed record DigitalSystemRuntimeState(ControlSnapshot[] Locomotives, AccessoryControlSnapshot[] Accessories);
    /// <summary>
    /// Only Kind is required; the other arguments default to 0, false and null.
    /// </summary>
    public sealed record DigitalSystemCommandRequest(DigitalControlCommandKind Kind, int Value = 0, bool Active = false, AccessoryCommandRequest? Accessory = null);
    public sealed record FeedbackControlSnapshot(FeedbackContactSnapshot[] Contacts);
    public sealed record DigitalSystemConnectionTestDto(string SoftwareId, string State, string Message);

    public sealed record RollingStockImportPreviewRequest(Guid DigitalSystemId);
    /// <summary>
    /// The arrays hold the same request shapes RollingStockImportApplyRequest accepts, and
    /// SkippedCount sits beside them.
    /// </summary>
    public sealed record RollingStockImportPreviewDto(
        Guid DigitalSystemId,
        string DigitalSystemName,
        string ObjectType,
        LocomotiveRequest[] Locomotives,
        AccessoryRequest[] Accessories,
        int SkippedCount);
    public sealed record RollingStockImportApplyRequest(Guid DigitalSystemId, LocomotiveRequest[] Locomotives, AccessoryRequest[] Accessories);
    public sealed record RollingStockImportResultDto(LocomotiveDto[] Locomotives, AccessoryDto[] Accessories);
    /// <summary>
    /// Metadata is an optional JsonElement holding untyped JSON; the matching Dto only prepends Id.
    /// </summary>
    public sealed record RollingStockTransferDefinitionRequest(
        string Name,
        string? Source,
        string? SourceDescription,
        string? TargetFormatId,
        JsonElement? Metadata,
        RollingStockTransferFieldDto[] Fields);
    public sealed record RollingStockTransferDefinitionDto(
        Guid Id,
        string Name,
        string? Source,
        string? SourceDescription,
        string? TargetFormatId,
        JsonElement? Metadata,
        RollingStockTransferFieldDto[] Fields);
    public sealed record RollingStockTransferFieldDto(
        string Source,
        string Description,
        string Target,
        bool EditableTarget,
        string TransferMode,
        string? TransformType,
        string? TransformArgument,
        string? Example,
        JsonElement? Metadata);
    /// <summary>
    /// Separate totals and preview counts exist for characters and lines, and none is tied to
    /// Content.Length.
    /// </summary>
    public sealed record RollingStockFileInspectionDto(
        string Content,
        int TotalLength,
        int PreviewLength,
        int TotalLines,
        int PreviewLineCount);
    public sealed record RollingStockFilePreviewRequest(Guid DefinitionId, string Content);
    public sealed record RollingStockFilePreviewDto(
        RollingStockImportPreviewDto Preview,
        int TotalLines,
        int TotalLength);
    public sealed record RollingStockFileApplyRequest(Guid DefinitionId, string Content);
}
