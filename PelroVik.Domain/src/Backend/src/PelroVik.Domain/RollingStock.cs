/*
 * Checks locomotive and decoder details and keeps them as records tied to a rolling stock library
 * by id, with creation and update times. Each Validate throws ContentValidationException on an
 * out-of-range value, then returns a new copy with its text fields passed through
 * RollingStockValues.Text. The original record is left unchanged, so callers must keep the
 * returned copy.
 */
using System.Text;

namespace PelroVik.Domain
{
    public sealed record LocomotiveData(string Name, string ShortName = "", string Manufacturer = "", string Model = "", string RailwayCompany = "", string RoadNumber = "", string Description = "", int? LengthMm = null, bool Favorite = false, bool Active = true, int SortOrder = 0, LocomotiveType LocomotiveType = LocomotiveType.Unknown, LocomotiveVisualType VisualType = LocomotiveVisualType.StandardSymbol, string SymbolKey = "electric-classic", string SymbolColor = "#368B73", string Scale = "unknown")
    {
        public LocomotiveData Validate()
        {
            // A null LengthMm passes, because the `is < 0` pattern only matches a negative value.
            // Enum.IsDefined rejects cast numbers with no named member, such as
            // (LocomotiveType)99.
            if (LengthMm is < 0 || !Enum.IsDefined(LocomotiveType) || !Enum.IsDefined(VisualType)) throw new ContentValidationException("Invalid locomotive type, visual mode or length.");
            ContentMetadata.ValidateSortOrder(SortOrder);
            // Pattern matching on strings is case-sensitive, so "H0" is rejected while "h0" is
            // accepted.
            if (Scale is not ("unknown" or "tt" or "h0" or "0" or "1" or "2" or "n" or "s" or "z")) throw new ContentValidationException("Invalid locomotive scale.");
            // The `with` copy replaces only the listed fields and copies the rest from this
            // record. SymbolKey becomes the Key of the entry that RollingStockCatalog.Symbol
            // returns.
            return this with { Name = RollingStockValues.Text(Name, nameof(Name), 120, true), ShortName = RollingStockValues.Text(ShortName, nameof(ShortName), 120, false), Manufacturer = RollingStockValues.Text(Manufacturer, nameof(Manufacturer), 120, false), Model = RollingStockValues.Text(Model, nameof(Model), 120, false), RailwayCompany = RollingStockValues.Text(RailwayCompany, nameof(RailwayCompany), 120, false), RoadNumber = RollingStockValues.Text(RoadNumber, nameof(RoadNumber), 120, false), Description = RollingStockValues.Text(Description, nameof(Description), 2000, false), SymbolKey = RollingStockCatalog.Symbol(SymbolKey).Key, SymbolColor = RollingStockValues.Color(SymbolColor) };
        }
    }

    public sealed record Locomotive(Guid Id, Guid RollingStockLibraryId, LocomotiveData Data, DateTimeOffset CreatedAtUtc, DateTimeOffset UpdatedAtUtc);

    public sealed record DecoderData(string Manufacturer = "", string Model = "", DecoderProtocol Protocol = DecoderProtocol.Unknown, int? Address = null, int? SpeedSteps = null, string Notes = "")
    {
        public DecoderData Validate()
        {
            // A null Address passes, because `null < 0` is false. SpeedSteps may be null or one of
            // the listed counts, so 126 throws.
            if (Address < 0 || SpeedSteps is not (null or 14 or 27 or 28 or 31 or 128) || !Enum.IsDefined(Protocol)) throw new ContentValidationException("Invalid decoder address, protocol or speed steps.");
            return this with { Manufacturer = RollingStockValues.Text(Manufacturer, nameof(Manufacturer), 120, false), Model = RollingStockValues.Text(Model, nameof(Model), 120, false), Notes = RollingStockValues.Text(Notes, nameof(Notes), 2000, false) };
        }
    }

    public sealed record Decoder(Guid Id, Guid RollingStockLibraryId, DecoderData Data, DateTimeOffset CreatedAtUtc, DateTimeOffset UpdatedAtUtc);
}
