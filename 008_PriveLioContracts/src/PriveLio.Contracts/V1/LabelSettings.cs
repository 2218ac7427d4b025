using System.Linq;
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1
{
    /// <summary>One printable label design.</summary>
    ///
    /// <remarks>
    ///   <para><b>Geometry is physical millimetres, never pixels.</b> <c>Width</c>/<c>Height</c> are the outer size of ONE
    ///   label; <c>Columns</c>/<c>Rows</c> say how many of them one sheet carries and <c>Gap*</c> is the blank space
    ///   between neighbours. Keeping the machine out means the same layout is correct on the cashier's screen, on a
    ///   sheet printer and out of a thermal roll printer — all of which have different pixel densities.</para>
    ///
    ///   <para><b>Why a <c>record</c>?</b> Value equality and a copying <c>with</c> are the whole job, and a record
    ///   gives both for nothing.</para>
    ///
    ///   <para><b>Why an immutable record rather than a dictionary bag?</b> A label is one design — a handful of well-known
    ///   fields — and a typed record gives the designer, the API, the exporter and the renderer the same shape to read.</para>
    /// </remarks>
    public sealed record LabelLayoutDto
    {
        /// <summary>A grid of identical labels on one A4 sheet of paper — office stationery or a sticker sheet.</summary>
        public const string Sheet = "sheet";

        /// <summary>A roll fed one label at a time through a thermal/label printer: one label per page, the page the label's own size.</summary>
        public const string Roll = "roll";

        /// <summary>Let the renderer decide how the barcode is printed.</summary>
        public const string Auto = "auto";

        /// <summary>Always encode the value as a Code-128 barcode.</summary>
        public const string Code128 = "code128";

        /// <summary>No barcode — for the owner who only wants shelf tickets.</summary>
        public const string NoBarcode = "none";

        /// <summary>Bound on how many layouts one settings document may carry.</summary>
        public const int MaxLayouts = 20;

        /// <summary>Bound on how many free-placed elements one layout may carry.</summary>
        public const int MaxElements = 40;

        public LabelLayoutDto(string Id, string Name, string Kind, decimal WidthMm, decimal HeightMm, int Columns = 1, int Rows = 1, decimal GapXMm = 0, decimal GapYMm = 0, bool ShowName = true, bool ShowUrduName = false, bool ShowPrice = true, bool ShowCode = true, string Barcode = LabelLayoutDto.Auto, System.Collections.Generic.IReadOnlyList<LabelElementDto> Elements = null)
        {
            this.Id = Id;
            this.Name = Name;
            this.Kind = Kind;
            this.WidthMm = WidthMm;
            this.HeightMm = HeightMm;
            this.Columns = Columns;
            this.Rows = Rows;
            this.GapXMm = GapXMm;
            this.GapYMm = GapYMm;
            this.ShowName = ShowName;
            this.ShowUrduName = ShowUrduName;
            this.ShowPrice = ShowPrice;
            this.ShowCode = ShowCode;
            this.Barcode = Barcode;
            this.Elements = Elements;
        }

        /// <summary>The A4 portrait page a sheet is printed on — the standard 210 × 297 mm page.</summary>
        public const decimal SheetWidthMm = 210m;
        public const decimal SheetHeightMm = 297m;

        public static System.Collections.Generic.IReadOnlyList<string> Kinds { get; } = [Sheet, Roll];
        public static System.Collections.Generic.IReadOnlyList<string> Barcodes { get; } = [Auto, Code128, NoBarcode];

        /// <summary>An A4 sticker sheet carrying 24 shelf labels.</summary>
        public static LabelLayoutDto A4Sheet24 { get; } = new LabelLayoutDto(
            Id: "a4_3x8", Name: "A4 sheet, 24 labels (70 × 37 mm)", Kind: Sheet,
            WidthMm: 70m, HeightMm: 37m, Columns: 3, Rows: 8);

        /// <summary>50 × 30 mm, the roll a desktop label printer feeds.</summary>
        public static LabelLayoutDto Roll50x30 { get; } = new LabelLayoutDto(
            Id: "roll_50x30", Name: "Label printer roll (50 × 30 mm)", Kind: Roll,
            WidthMm: 50m, HeightMm: 30m);

        /// <summary>Stable identity of the layout.</summary>
        public string Id { get; init; }

        /// <summary>The layout's display name as the owner typed it.</summary>
        public string Name { get; init; }

        /// <summary>How the labels are fed — <c>sheet</c> is a page carrying a grid of labels,
        /// <c>roll</c> a printer feeding one label at a time.</summary>
        public string Kind { get; init; }

        /// <summary>The outer width of ONE label in millimetres (a cell's outer edge or a roll's width). <c>Width/HeightMm</c>
        /// is physical — the same number whether the page is an A4 sheet or a thermal roll.</summary>
        public decimal WidthMm { get; init; }

        /// <summary>The outer height of ONE label in millimetres (a sticker cell's height or a roll's length).</summary>
        public decimal HeightMm { get; init; }

        /// <summary>How many labels the sheet carries per ROW (a three-column sticker sheet is <c>Columns = 3</c>). Ignored for a roll.</summary>
        public int Columns { get; init; }

        /// <summary>How many rows of labels the sheet carries (an eight-row sticker sheet is <c>Rows = 8</c>).</summary>
        public int Rows { get; init; }

        /// <summary>Horizontal gap between two labels in the SAME row (millimetres).</summary>
        public decimal GapXMm { get; init; }

        /// <summary>Vertical gap between two labels in the SAME column (millimetres).</summary>
        public decimal GapYMm { get; init; }

        /// <summary>Print the item's name. Default ON.</summary>
        public bool ShowName { get; init; }

        /// <summary>Print the item's Urdu name as well. Default OFF.</summary>
        public bool ShowUrduName { get; init; }

        /// <summary>Print the price. Default ON.</summary>
        public bool ShowPrice { get; init; }

        /// <summary>Print the item's code. Default ON.</summary>
        public bool ShowCode { get; init; }

        /// <summary>One of <see cref="Barcodes"/> — see each one's note.</summary>
        public string Barcode { get; init; }

        /// <summary>When non-empty, this layout is <b>designed</b>: the renderers lay the
        /// ordered elements inside a canvas <see cref="WidthMm"/> x <see cref="HeightMm"/> large, each element at its own
        /// <see cref="LabelElementDto.X"/>/<see cref="LabelElementDto.Y"/>, and the name/urdu/price/code/barcode toggles
        /// are ignored. Empty/null, the fixed model applies.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public System.Collections.Generic.IReadOnlyList<LabelElementDto> Elements { get; init; }

        /// <summary>True when the layout has free-placed elements.</summary>
        [JsonIgnore]
        public bool IsDesigned => Elements is { Count: > 0 };

        [JsonIgnore]
        public bool IsSheet => Kind == Sheet;

        /// <summary>How many labels one page carries — <c>1</c> for a roll, <c>Columns * Rows</c> for a grid sheet.
        /// Never less than <c>1</c>.</summary>
        [JsonIgnore]
        public int PerPage => IsSheet ? System.Math.Max(1, Columns) * System.Math.Max(1, Rows) : 1;

        /// <summary>The left margin in mm that centres the grid horizontally on the A4 page:
        /// <c>(SheetWidthMm - Columns * WidthMm - (Columns-1) * GapXMm) / 2</c>.</summary>
        [JsonIgnore]
        public decimal SheetMarginLeftMm => (SheetWidthMm - Columns * WidthMm - (Columns - 1) * GapXMm) / 2m;

        /// <summary>The top margin in mm that centres the grid vertically on the A4 page:
        /// <c>(SheetHeightMm - Rows * HeightMm - (Rows-1) * GapYMm) / 2</c>.</summary>
        [JsonIgnore]
        public decimal SheetMarginTopMm => (SheetHeightMm - Rows * HeightMm - (Rows - 1) * GapYMm) / 2m;

        /// <summary>Where label <c>position</c> (0-based, row-major) sits on the page, in millimetres from the page's top
        /// left corner, plus the calibration nudge (<c>offsetXMm</c> right / <c>offsetYMm</c> down). The grid is centred on
        /// the page (<see cref="SheetMarginLeftMm"/>, <see cref="SheetMarginTopMm"/>); positions beyond one sheet wrap back
        /// to the start of the grid. A roll's label sits at the page origin plus the nudge.</summary>
        public (decimal XMm, decimal YMm) Origin(int position, decimal offsetXMm = 0m, decimal offsetYMm = 0m)
        {
            if (!IsSheet) return (offsetXMm, offsetYMm);
            var column = position % Columns;
            var row = (position / Columns) % Rows;
            return (SheetMarginLeftMm + column * (WidthMm + GapXMm) + offsetXMm,
                    SheetMarginTopMm + row * (HeightMm + GapYMm) + offsetYMm);
        }

        /// <summary>The page a label is printed on. A sheet is one A4
        /// portrait (210 x 297 mm) page — the fixed paper the grid's <see cref="SheetMarginLeftMm"/>/<see cref="SheetMarginTopMm"/> centre
        /// on. A roll is one label per page, the page as long as the label plus any gap.</summary>
        public (decimal Width, decimal Height) Page(decimal gapMm = 0m)
            => IsSheet ? (SheetWidthMm, SheetHeightMm)
                       : (WidthMm, HeightMm + System.Math.Max(0m, gapMm));

        public void Deconstruct(out string Id, out string Name, out string Kind, out decimal WidthMm, out decimal HeightMm, out int Columns, out int Rows, out decimal GapXMm, out decimal GapYMm, out bool ShowName, out bool ShowUrduName, out bool ShowPrice, out bool ShowCode, out string Barcode, out System.Collections.Generic.IReadOnlyList<LabelElementDto> Elements)
        {
            Id = this.Id;
            Name = this.Name;
            Kind = this.Kind;
            WidthMm = this.WidthMm;
            HeightMm = this.HeightMm;
            Columns = this.Columns;
            Rows = this.Rows;
            GapXMm = this.GapXMm;
            GapYMm = this.GapYMm;
            ShowName = this.ShowName;
            ShowUrduName = this.ShowUrduName;
            ShowPrice = this.ShowPrice;
            ShowCode = this.ShowCode;
            Barcode = this.Barcode;
            Elements = this.Elements;
        }
    }

    /// <summary>A shop's label roster plus which of them a cashier's Print form selects by default, at a version for
    /// optimistic concurrency.</summary>
    ///
    /// <remarks><see cref="Version"/> is echoed back on save so two Managers editing the roster don't silently
    /// overwrite each other's label changes.</remarks>
    public sealed record LabelSettingsDto
    {
        public LabelSettingsDto(System.Collections.Generic.IReadOnlyList<LabelLayoutDto> Layouts, string DefaultLayoutId, int Version)
        {
            this.Layouts = Layouts;
            this.DefaultLayoutId = DefaultLayoutId;
            this.Version = Version;
        }

        /// <summary>Every design this shop has named; see
        /// <see cref="LabelLayoutDto.Id"/> for what identifies one.</summary>
        public System.Collections.Generic.IReadOnlyList<LabelLayoutDto> Layouts { get; init; }

        /// <summary><see cref="LabelLayoutDto.Id"/> of the layout every cashier's Print form starts from, until they
        /// pick a different one.</summary>
        public string DefaultLayoutId { get; init; }

        /// <summary>Optimistic-concurrency token for the server copy.</summary>
        public int Version { get; init; }

        /// <summary>The named layout, or <c>null</c> for an unknown / absent ID.</summary>
        public LabelLayoutDto Find(string id) => Layouts.FirstOrDefault(l => string.Equals(l.Id, id, System.StringComparison.Ordinal));

        /// <summary>The design a Print form starts from: the chosen default if it's still in the list, else the first one, else
        /// the factory sheet — so a document that names a removed layout still prints something rather than nothing.</summary>
        [JsonIgnore]
        public LabelLayoutDto DefaultLayout =>
            Find(DefaultLayoutId) ?? Layouts.FirstOrDefault() ?? LabelLayoutDto.A4Sheet24;

        public void Deconstruct(out System.Collections.Generic.IReadOnlyList<LabelLayoutDto> Layouts, out string DefaultLayoutId, out int Version)
        {
            Layouts = this.Layouts;
            DefaultLayoutId = this.DefaultLayoutId;
            Version = this.Version;
        }

        /// <summary>The factory settings: the A4 sheet and the roll, the sheet as default. Edit it with <c>with</c>.</summary>
        public static LabelSettingsDto Default { get; } = new LabelSettingsDto(
            Layouts: [LabelLayoutDto.A4Sheet24, LabelLayoutDto.Roll50x30],
            DefaultLayoutId: LabelLayoutDto.A4Sheet24.Id,
            Version: 0);
    }

    /// <summary>Request body for saving a shop's label settings.</summary>
    public sealed record SaveLabelSettingsRequest
    {
        public SaveLabelSettingsRequest(System.Collections.Generic.IReadOnlyList<LabelLayoutDto> Layouts, string DefaultLayoutId, int ExpectedVersion)
        {
            this.Layouts = Layouts;
            this.DefaultLayoutId = DefaultLayoutId;
            this.ExpectedVersion = ExpectedVersion;
        }

        public System.Collections.Generic.IReadOnlyList<LabelLayoutDto> Layouts { get; init; }
        public string DefaultLayoutId { get; init; }
        public int ExpectedVersion { get; init; }

        public void Deconstruct(out System.Collections.Generic.IReadOnlyList<LabelLayoutDto> Layouts, out string DefaultLayoutId, out int ExpectedVersion)
        {
            Layouts = this.Layouts;
            DefaultLayoutId = this.DefaultLayoutId;
            ExpectedVersion = this.ExpectedVersion;
        }
    }

    /// <summary>Admissible values for a label sheet's printer-calibration nudge.</summary>
    public static class LabelCalibration
    {
        /// <summary>How far a label sheet can be nudged on either axis — roomy enough for a
        /// badly-aligned paper stock, small enough that a typo can't wreck a sticker the way an unbounded offset could.</summary>
        public const decimal MaxOffsetMm = 15m;

        /// <summary>The largest gap allowed between two labels on a sheet.</summary>
        public const decimal MaxGapMm = 15m;

        public static bool OffsetOk(decimal mm) => mm >= -MaxOffsetMm && mm <= MaxOffsetMm && decimal.Round(mm, 1) == mm;
        public static bool GapOk(decimal mm) => mm >= 0m && mm <= MaxGapMm && decimal.Round(mm, 1) == mm;
    }
}
