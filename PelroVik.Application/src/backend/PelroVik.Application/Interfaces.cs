/*
 * Declares the storage contracts the application layer works through for setups, track plans and
 * their panels, panel drawings, a sponsoring license, web users with sessions, rolling stock with
 * its related data, and transfer definitions. Every method is asynchronous and takes a
 * cancellation token, with domain types as arguments and results. Most save methods take a create
 * flag set by the caller rather than choosing between insert and update themselves.
 */
using PelroVik.Domain;

namespace PelroVik.Application;

public interface ISetupRepository
{
    Task<IReadOnlyList<ResolvedSetup>> ListAsync(CancellationToken ct);
    /// <summary>
    /// The result is declared non-nullable, unlike the user lookup below, so a missing id cannot be
    /// reported here by returning null.
    /// </summary>
    Task<ResolvedSetup> GetAsync(Guid id, CancellationToken ct);
    Task<ResolvedSetup> GetBySlugAsync(string slug, CancellationToken ct);
    /// <summary>
    /// The extra id parameter lets a uniqueness check run while an existing record is being edited.
    /// </summary>
    Task<bool> SlugExistsAsync(string slug, Guid exceptId, CancellationToken ct);
    Task SaveAsync(Setup setup, bool create, CancellationToken ct);
    Task DeleteAsync(Guid id, CancellationToken ct);
}

public interface ITrackPlanRepository
{
    Task<IReadOnlyList<TrackPlanOverview>> ListAsync(CancellationToken ct);
    Task<TrackPlanOverview> GetAsync(Guid id, CancellationToken ct);
    Task<bool> SlugExistsAsync(string slug, Guid exceptId, CancellationToken ct);
    Task SaveAsync(TrackPlan plan, bool create, CancellationToken ct);
    Task DeleteAsync(Guid id, CancellationToken ct);
    /// <summary>
    /// Panel methods take the track plan id as well as the panel id, so a panel is always addressed
    /// inside its plan.
    /// </summary>
    Task<IReadOnlyList<TrackPanel>> ListPanelsAsync(Guid trackPlanId, CancellationToken ct);
    Task<TrackPanel> GetPanelAsync(Guid trackPlanId, Guid panelId, CancellationToken ct);
    Task<bool> PanelSlugExistsAsync(Guid trackPlanId, string slug, Guid exceptId, CancellationToken ct);
    Task SavePanelAsync(TrackPanel panel, bool create, CancellationToken ct);
    Task DeletePanelAsync(Guid trackPlanId, Guid panelId, CancellationToken ct);
}

public interface ITrackElementRepository
{
    Task<TrackPanelDrawing> GetAsync(Guid panelId, CancellationToken ct);
    /// <summary>
    /// The caller passes an expected revision with the drawing; what happens when it does not match
    /// is left to the implementation.
    /// </summary>
    Task SaveAsync(TrackPanelDrawing value, long expectedRevision, CancellationToken ct);
}

public interface ISponsoringLicenseRepository
{
    /// <summary>
    /// Declared nullable, so callers must handle the case where no license is returned.
    /// </summary>
    Task<string?> ReadAsync(CancellationToken ct);
    Task WriteAsync(string license, CancellationToken ct);
    Task DeleteAsync(CancellationToken ct);
}

public interface IUserRepository
{
    Task<IReadOnlyList<WebUser>> ListAsync(CancellationToken ct);
    Task<WebUser?> GetAsync(Guid id, CancellationToken ct);
    /// <summary>
    /// Returns a user rather than nothing, so callers should use the returned value after saving.
    /// </summary>
    Task<WebUser> SaveAsync(WebUser user, bool create, bool revokeSessions, CancellationToken ct);
    Task DeleteAsync(Guid id, CancellationToken ct);
    /// <summary>
    /// Sessions are keyed by a token hash string, and the boolean result tells the caller whether
    /// the session was created.
    /// </summary>
    Task<bool> CreateSessionAsync(string tokenHash, Guid userId, long version, DateTimeOffset expires, CancellationToken ct);
    /// <summary>
    /// The current time is passed in by the caller instead of being read inside, which keeps expiry
    /// checks under the caller's control.
    /// </summary>
    Task<WebUser?> FindSessionAsync(string tokenHash, DateTimeOffset now, CancellationToken ct);
    Task DeleteSessionAsync(string tokenHash, CancellationToken ct);
}

public interface IRollingStockRepository
{
    Task<LocomotivePage> ListAsync(Guid libraryId, LocomotiveQuery query, CancellationToken ct);
    Task<LocomotiveSummary?> GetAsync(Guid id, CancellationToken ct);
    Task SaveAsync(Locomotive value, bool create, CancellationToken ct);
    Task DeleteAsync(Guid id, CancellationToken ct);

    Task<LocomotiveDecoder?> GetDecoderAsync(Guid id, CancellationToken ct);
    Task SaveDecoderAsync(LocomotiveDecoder value, CancellationToken ct);
    Task DeleteDecoderAsync(Guid id, CancellationToken ct);

    Task<IReadOnlyList<LocomotiveFunction>> ListFunctionsAsync(Guid id, CancellationToken ct);
    Task SaveFunctionAsync(LocomotiveFunction value, bool create, CancellationToken ct);
    Task DeleteFunctionAsync(Guid locomotiveId, Guid id, CancellationToken ct);
    /// <summary>
    /// Takes the whole function list for one locomotive in a single call, as opposed to the
    /// per-function save and delete above.
    /// </summary>
    Task ReplaceFunctionsAsync(Guid locomotiveId, IReadOnlyList<LocomotiveFunction> functions, CancellationToken ct);

    Task<IReadOnlyList<FunctionTemplate>> ListTemplatesAsync(CancellationToken ct);
    Task SaveTemplateAsync(FunctionTemplate value, bool create, CancellationToken ct);
    Task DeleteTemplateAsync(Guid id, CancellationToken ct);

    Task<IReadOnlyList<CollectionOverview>> ListCollectionsAsync(Guid libraryId, CancellationToken ct);
    Task SaveCollectionAsync(LocomotiveCollection value, bool create, CancellationToken ct);
    Task DeleteCollectionAsync(Guid libraryId, Guid id, CancellationToken ct);
    Task<IReadOnlyList<Guid>> GetMembershipsAsync(Guid locomotiveId, CancellationToken ct);
    /// <summary>
    /// Receives the complete list of collection ids for the locomotive rather than single additions
    /// or removals.
    /// </summary>
    Task SetMembershipsAsync(Guid libraryId, Guid locomotiveId, IReadOnlyList<Guid> collectionIds, CancellationToken ct);

    Task<IReadOnlyList<LocomotiveImage>> ListImagesAsync(Guid locomotiveId, CancellationToken ct);
    Task<LocomotiveImage?> GetImageAsync(Guid id, CancellationToken ct);
    Task AddImageAsync(LocomotiveImage value, CancellationToken ct);
    /// <summary>
    /// The previous storage key is passed alongside the new image so the implementation knows which
    /// stored media the image replaced.
    /// </summary>
    Task ReplaceImageAsync(LocomotiveImage value, string previousStorageKey, CancellationToken ct);
    Task SetPrimaryAsync(Guid locomotiveId, Guid imageId, CancellationToken ct);
    Task DeleteImageAsync(Guid locomotiveId, Guid imageId, CancellationToken ct);

    Task<IReadOnlyList<CustomFunctionIcon>> ListIconsAsync(Guid libraryId, CancellationToken ct);
    Task<CustomFunctionIcon?> GetIconAsync(Guid id, CancellationToken ct);
    Task AddIconAsync(CustomFunctionIcon value, CancellationToken ct);
    Task DeleteIconAsync(Guid libraryId, Guid id, CancellationToken ct);

    /// <summary>
    /// Returns storage keys; a caller works through them and calls the acknowledge method below
    /// with each key it has handled.
    /// </summary>
    Task<IReadOnlyList<string>> PendingMediaDeletesAsync(CancellationToken ct);
    Task AcknowledgeMediaDeleteAsync(string storageKey, CancellationToken ct);
}

public interface IRollingStockTransferDefinitionRepository
{
    Task<IReadOnlyList<RollingStockTransferDefinition>> ListAsync(CancellationToken cancellationToken);
    Task<RollingStockTransferDefinition> GetAsync(Guid id, CancellationToken cancellationToken);
    Task SaveAsync(RollingStockTransferDefinition value, bool create, CancellationToken cancellationToken);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken);
}
