using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>The label designer (0033): a page per label in millimetres, with a
/// grid, snapping and nudging, previewed with a sample item until one item is
/// picked. The design is saved into the layout row.</summary>
public sealed partial class LabelDesignerViewModel : DialogViewModel
{
    /// <summary>The kinds of element the designer offers to add, in plain words (0033).</summary>
    public static readonly IReadOnlyList<DesignKind> Palette =
    [
        new("name", "Item name", "bi-fonts"),
        new("urdu", "Urdu name", "bi-translate"),
        new("price", "Price (MRP)", "bi-tag"),
        new("wholesale", "Wholesale price", "bi-tags"),
        new("barcode", "Barcode", "bi-upc-scan"),
        new("detail", "Size, brand, pack", "bi-text-paragraph"),
        new("unit", "Unit or pack", "bi-box-seam"),
        new("sku", "SKU (item code)", "bi-upc"),
        new("code", "Code as text", "bi-123"),
        new("shop", "Shop's name", "bi-shop"),
        new("date", "Date", "bi-calendar-event"),
        new("text", "Your own words", "bi-chat-square-text"),
        new("line", "Line", "bi-dash-lg"),
        new("box", "Frame", "bi-square"),
    ];

    /// <summary>The words for an element kind (0035): a few kinds have wording of
    /// their own, every other one takes the label the palette gives it.</summary>
    public static string Words(string kind) => kind switch
    {
        "detail" => "Size, brand and pack",
        "code" => "Code under the bars",
        "date" => "Date",
        "text" => "Your own words",
        "box" => "Frame",
        _ => Palette.FirstOrDefault(p => p.Kind == kind)?.Label ?? kind,
    };

    public static readonly IReadOnlyList<ChoiceOption> Aligns =
        [new("left", "Left"), new("center", "Centre"), new("right", "Right")];
    public static readonly IReadOnlyList<ChoiceOption> Rotations =
        [new("0", "Not turned"), new("90", "90° (reads down)"),
         new("180", "180° (upside down)"), new("270", "270° (reads up)")];
    public static readonly IReadOnlyList<ChoiceOption> Symbologies =
        [new("auto", "Automatic (as always)"), new("ean13", "EAN-13"),
         new("ean8", "EAN-8"), new("upca", "UPC-A"), new("code128", "Code 128"),
         new("code39", "Code 39"), new("itf14", "ITF-14 (cartons)"),
         new("qr", "QR code")];
    public static readonly IReadOnlyList<ChoiceOption> Dates =
        [new("packed", "Packed date (given when printing)"),
         new("expiry", "Expiry date (from the stock lot)")];
    public static readonly IReadOnlyList<ChoiceOption> Grids =
        [new("0.5", "0.5 mm"), new("1", "1 mm"), new("2", "2 mm"), new("5", "5 mm")];

    private static readonly Regex ElementField = new(@"^elements\.(\d+)\.(\w+)$", RegexOptions.CultureInvariant);

    private readonly LabelLayoutRow _row;
    private readonly LabelLayoutDto _layout;
    private readonly StoreApi? _api;
    private readonly Func<Task<string?>>? _save;
    private readonly Func<LabelLayoutDto, LabelDto, string, byte[]> _render;
    private readonly IReadOnlyList<LabelElementDto> _fromFields;
    private List<LabelElementDto> _committed;
    private readonly Stack<List<LabelElementDto>> _undo = new();
    private readonly Stack<List<LabelElementDto>> _redo = new();
    /// <summary>handle to the point and rectangle at the moment the pointer went
    /// down — a drag is one gesture, one undo step, from there to where it ends —
    /// and the element it belongs to: a window rebuilt while the pointer is down
    /// (0027) swaps the objects under us, and the gesture must end on the object
    /// it moved, not on whichever one sits at that index now, with an undo step
    /// recorded for the wrong one.</summary>
    private (DesignElement Element, string Handle, decimal X, decimal Y, decimal W, decimal H)? _drag;
    private bool _restoring;
    private CancellationTokenSource? _pending;

    public ObservableCollection<DesignElement> Elements { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelected), nameof(NoneSelected))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand), nameof(DuplicateCommand), nameof(ForwardCommand), nameof(BackwardCommand))]
    private DesignElement? _selected;

    [ObservableProperty]
    private bool _snap = true;

    [ObservableProperty]
    private bool _showGrid = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GridMm), nameof(GridPx))]
    private ChoiceOption _grid;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanvasWidth), nameof(CanvasHeight), nameof(GridPx), nameof(ZoomText))]
    private double _zoom = 6;

    public LabelDesignerViewModel(
        LabelLayoutRow row, LabelLayoutDto layout, StoreApi? api, string shopName,
        Func<Task<string?>>? save, bool canSave = true,
        Func<LabelLayoutDto, LabelDto, string, byte[]>? render = null)
    {
        _row = row;
        _layout = layout;
        _api = api;
        _save = save;
        CanSave = canSave;
        ShopName = shopName;
        _render = render ?? ((l, label, shop) => Pdf.LabelPreview(l, label, shop, 300));

        _fromFields = LabelDesign.FromClassic(layout with { Elements = null });
        WasFields = !layout.IsDesigned;
        foreach (var element in LabelDesign.ElementsOf(layout))
            Elements.Add(new DesignElement(this, element));
        _committed = Snapshot();

        _grid = Grids[1]; // 1 mm
        Selected = Elements.FirstOrDefault();
    }

    public override string Title => "Design the label: " + _layout.Name;
    public override double Width => 1040;
    public bool CanSave { get; }
    public string ShopName { get; }

    /// <summary>No design saved until now: the page paints what the four Start
    /// rows say instead, until the first change is saved (0027).</summary>
    public bool WasFields { get; }
    public string SizeText => _layout.IsSheet
        ? $"{_layout.WidthMm:0.#} × {_layout.HeightMm:0.#} mm, {_layout.PerPage} on an A4 sheet"
        : $"{_layout.WidthMm:0.#} × {_layout.HeightMm:0.#} mm, on a roll";
    public decimal LabelWidthMm => _layout.WidthMm;
    public decimal LabelHeightMm => _layout.HeightMm;

    /// <summary>An element's editor section asks on this — a null check in the
    /// binding would be one more fact the view has to know (0027).</summary>
    public bool HasSelected => Selected is not null;
    public bool NoneSelected => Selected is null;

    /// <summary>The grid value, in millimetres, whatever it chose it in — this is
    /// the unit the snapping runs in.</summary>
    public decimal GridMm => decimal.Parse(Grid.Value, System.Globalization.CultureInfo.InvariantCulture);

    public double CanvasWidth => (double)LabelWidthMm * Zoom;
    public double CanvasHeight => (double)LabelHeightMm * Zoom;
    public double GridPx => (double)GridMm * Zoom;
    public string ZoomText => $"{Zoom / 3.7795275590551185:0%}";

    partial void OnSelectedChanged(DesignElement? oldValue, DesignElement? newValue)
    {
        if (oldValue is not null) oldValue.IsSelected = false;
        if (newValue is not null) newValue.IsSelected = true;
    }

    partial void OnZoomChanged(double value)
    {
        foreach (var element in Elements) element.Rezoom();
    }

    /// <summary>Fills the area the surface was given, whichever dimension is tighter
    /// (0028): the designer window fits the label to what it has to spend, and keeps
    /// fitting as it is resized. The clamp is the one the zoom control has.</summary>
    public void FitTo(double width, double height)
    {
        if (width <= 0 || height <= 0) return;
        Zoom = Math.Round(Math.Clamp(
            Math.Min(width / (double)LabelWidthMm, height / (double)LabelHeightMm),
            2, 14), 2);
    }

    private decimal SnapMm(decimal mm) =>
        Snap ? Math.Round(mm / GridMm, MidpointRounding.AwayFromZero) * GridMm
             : Math.Round(mm, 1);

    // --- adding, removing, copying, layering ---

    [RelayCommand]
    private void Add(string? kind)
    {
        // the element kinds are defined once, in the row itself (0034)
        if (kind is null || !LabelElementDto.Kinds.Contains(kind)) return;
        if (Elements.Count >= 40)
        {
            Error = "A label holds at most 40 things.";
            return;
        }
        var element = new DesignElement(this, LabelDesign.Inside(NewElement(kind, LabelWidthMm, LabelHeightMm), _layout));
        Elements.Add(element);
        Selected = element;
        Commit();
    }

    /// <summary>A new element of a kind, a size where it is of the element's own
    /// kind, kept on the label (a call the server still makes — 0036).</summary>
    public static LabelElementDto NewElement(string kind, decimal w, decimal h)
    {
        decimal Half(decimal v) => Math.Round(v / 2, 1);
        return kind switch
        {
            "name" => new(kind, 2, 2, w - 4, 5, 9, true),
            "detail" => new(kind, 2, 7, w - 4, 3.5m, 6.5m),
            "urdu" => new(kind, 2, 10, w - 4, 7, 9, Align: "right"),
            "price" => new(kind, Half(w), 2, Half(w) - 2, 6, 12, true, Align: "right"),
            "wholesale" => new(kind, 2, h - 9, Half(w) - 2, 4, 8, Text: "W/S"),
            "unit" => new(kind, 2, h - 13, Half(w) - 2, 4, 7),
            "sku" => new(kind, 2, h - 5, Half(w) - 2, 3.5m, 7),
            "code" => new(kind, 2, h - 5, w - 4, 3.5m, 7, Align: "center"),
            "barcode" => new(kind, 4, Math.Round(h / 3, 1), w - 8, Math.Round(h / 3, 1), 7,
                             Align: "center"),
            "shop" => new(kind, 2, 1, w - 4, 4, 7, true, Align: "center"),
            "date" => new(kind, Half(w), h - 5, Half(w) - 2, 3.5m, 7, Align: "right",
                          Text: "Exp", Date: "expiry"),
            "text" => new(kind, 2, 2, Half(w), 4, 8, Text: "Your words"),
            "line" => new(kind, 2, Half(h), w - 4, 0.3m, 8),
            _ => new(kind, 0.5m, 0.5m, w - 1, h - 1, 8),
        };
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Delete()
    {
        if (Selected is not {} element) return;
        var at = Elements.IndexOf(element);
        Elements.Remove(element);
        Selected = Elements.Count == 0 ? null : Elements[Math.Min(at, Elements.Count - 1)];
        Commit();
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Duplicate()
    {
        if (Selected is not {} element || Elements.Count >= 40) return;
        var copy = element.ToDto() with { XMm = element.X + GridMm, YMm = element.Y + GridMm };
        var clone = new DesignElement(this, LabelDesign.Inside(copy, _layout));
        Elements.Add(clone);
        Selected = clone;
        Commit();
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Forward() => Reorder(1);

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void Backward() => Reorder(-1);

    private void Reorder(int by)
    {
        if (Selected is not {} element) return;
        var from = Elements.IndexOf(element);
        var to = Math.Clamp(from + by, 0, Elements.Count - 1);
        if (to == from) return;
        Elements.Move(from, to);
        Commit();
    }

    /// <summary>Called by the drag operation (outside the window, in the code
    /// behind): start, then each pointer movement, then end.</summary>
    public void BeginDrag(DesignElement element, string handle)
    {
        Selected = element;
        _drag = (element, handle, element.X, element.Y, element.Width, element.Height);
    }

    public void DragTo(double dxMm, double dyMm)
    {
        if (_drag is not {} d) return;
        var dx = (decimal)dxMm;
        var dy = (decimal)dyMm;
        var w = LabelWidthMm;
        var h = LabelHeightMm;
        var minimum = d.Element.Kind == "line" ? 0.1m : 1m;

        // the element the gesture began on, not whichever one is selected now: a
        // window rebuilt during the drag (0027) must not move another (0035)
        var target = d.Element;
        if (d.Handle == "move")
        {
            target.X = Math.Clamp(SnapMm(d.X + dx), 0, w - d.W);
            target.Y = Math.Clamp(SnapMm(d.Y + dy), 0, h - d.H);
            return;
        }
        if (d.Handle.Contains('w'))
        {
            var left = Math.Clamp(SnapMm(d.X + dx), 0, d.X + d.W - minimum);
            target.X = left; target.Width = d.X + d.W - left;
        }
        if (d.Handle.Contains('e')) target.Width = Math.Clamp(SnapMm(d.X + d.W + dx), d.X + minimum, w) - d.X;
        if (d.Handle.Contains('n'))
        {
            var top = Math.Clamp(SnapMm(d.Y + dy), 0, d.Y + d.H - minimum);
            target.Y = top; target.Height = d.Y + d.H - top;
        }
        if (d.Handle.Contains('s')) target.Height = Math.Clamp(SnapMm(d.Y + d.H + dy), d.Y + minimum, h) - d.Y;
    }

    public void EndDrag()
    {
        _drag = null;
        Commit();
    }

    public void Nudge(int dx, int dy)
    {
        if (Selected is not {} element) return;
        var step = Snap ? GridMm : 0.1m;
        element.X = Math.Clamp(element.X + dx * step, 0, LabelWidthMm - element.Width);
        element.Y = Math.Clamp(element.Y + dy * step, 0, LabelHeightMm - element.Height);
        Commit();
    }

    // --- undo ---

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public bool IsChanged => !Snapshot().SequenceEqual(LabelDesign.ElementsOf(_layout));

    /// <summary>From an element's own editing — every keystroke. Inside an undo or
    /// redo the elements are rebuilt, and would otherwise record a step of their
    /// own; during a drag the steps are recorded by the gesture's edges, not a
    /// movement a frame (0027).</summary>
    public void ElementChanged(DesignElement element)
    {
        if (_restoring || _drag is not null) return;
        Commit();
    }

    /// <summary>What is there, as the same strings the saved design will be.</summary>
    public List<LabelElementDto> Snapshot() => Elements.Select(e => e.ToDto()).ToList();

    private void Commit()
    {
        if (_restoring) return;
        var current = Snapshot();
        if (!current.SequenceEqual(_committed))
        {
            _undo.Push(_committed);
            if (_undo.Count > 100)
            {
                var keep = _undo.Take(100).Reverse().ToList();
                _undo.Clear();
                foreach (var step in keep) _undo.Push(step);
            }
            _redo.Clear();
            _committed = current;
            OnStepsChanged();
        }
        RenderSoon();
    }

    [RelayCommand]
    private void Undo()
    {
        if (_undo.Count == 0) return;
        _redo.Push(_committed);
        Restore(_undo.Pop());
    }

    [RelayCommand]
    private void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push(_committed);
        Restore(_redo.Pop());
    }

    /// <summary>From what the design would look like if changed back to the
    /// figures (0027) — one step, undone with the rest, never silently.</summary>
    [RelayCommand]
    private void StartFromFields()
    {
        _undo.Push(_committed);
        _redo.Clear();
        Restore(_fromFields.ToList());
    }

    private void Restore(List<LabelElementDto> state)
    {
        var was = Selected is null ? -1 : Elements.IndexOf(Selected);
        _restoring = true;
        Elements.Clear();
        foreach (var element in state) Elements.Add(new DesignElement(this, element));
        _restoring = false;
        _committed = state;
        Selected = Elements.Count == 0 ? null : Elements[Math.Clamp(was, 0, Elements.Count - 1)];
        OnStepsChanged();
        RenderSoon();
    }

    private void OnStepsChanged()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(IsChanged));
    }

    // --- the sample (the page shows it, not the press) ---

    public string PreviewWhat => PreviewItem is null
        ? "Preview with the sample item"
        : "Preview with " + BidiText.Safe(PreviewItem.Title);

    [ObservableProperty]
    private string _query = string.Empty;

    partial void OnQueryChanged(string value) => _ = SearchAsync(value);

    /// <summary>The drawn preview, and why it shows what it shows.</summary>
    [ObservableProperty]
    private byte[]? _previewPng;
    [ObservableProperty]
    private string? _previewNote;
    /// <summary>The item the preview is drawn with; none draws the sample item.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewWhat))]
    private ProductSummaryDto? _previewItem;
    public ObservableCollection<ProductSummaryDto> Results { get; } = [];

    private async Task SearchAsync(string q)
    {
        if (_api is null || q.Trim().Length < 2) { Results.Clear(); return; }
        try
        {
            var page = await _api.ProductsAsync(q, 1, 6);
            if (q != Query) return;
            Results.Clear();
            foreach (var item in page.Items) Results.Add(item);
        }
        catch (Exception e) when (e is ApiException or StoreUnreachableException)
        {
            Results.Clear();
        }
    }

    [RelayCommand]
    private async Task UseItemAsync(ProductSummaryDto? item)
    {
        PreviewItem = item;
        Query = string.Empty;
        Results.Clear();
        await RenderNowAsync();
    }

    [RelayCommand]
    private Task UseSampleAsync() => UseItemAsync(null);

    /// <summary>The page waits this long after the last change before painting
    /// again; a push while it waits stops the draw that was coming (0027).</summary>
    private void RenderSoon()
    {
        _pending?.Cancel();
        var cancel = _pending = new CancellationTokenSource();
        var elements = Snapshot();
        var item = PreviewItem;
        _ = ((Func<Task>)(async () =>
        {
            try { await Task.Delay(140, cancel.Token); await RenderAsync(elements, item, cancel.Token); }
            catch (OperationCanceledException) { }
        }))();
    }

    public Task RenderNowAsync(CancellationToken ct = default)
    {
        _pending?.Cancel();
        return RenderAsync(Snapshot(), PreviewItem, ct);
    }

    private async Task RenderAsync(List<LabelElementDto> elements, ProductSummaryDto? item, CancellationToken ct)
    {
        var layout = _layout with { Elements = elements.Count == 0 ? null : elements };
        var label = LabelDesign.Sample();
        var shop = ShopName;
        string? note = null;
        if (item is not null && _api is not null)
        {
            try
            {
                // the item's own label, drawn with the design as it stands; a
                // design that has no elements sends the fields' own instead
                var job = await _api.LabelPreviewAsync(new LabelPreviewRequest(item.Id, null,
                    layout.IsDesigned ? layout : _layout with { Elements = _fromFields }));
                label = job.Labels[0];
                shop = job.ShopName ?? shop;
            }
            catch (ApiException e) { note = e.Message + " The sample item is shown."; }
            catch (StoreUnreachableException) { note = "The store server is not answering: the sample item is shown."; }
        }
        // an empty design still draws: a hairline in the corner and nothing else
        if (elements.Count == 0)
            layout = _layout with { Elements = [new LabelElementDto("line", 0, 0, 0.1m, 0.1m, 8)] };
        ct.ThrowIfCancellationRequested();
        byte[]? png;
        try { png = await Task.Run(() => _render(layout, label, shop), ct); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or FormatException)
        {
            // this is the screen itself, and a design it refuses never reaches the
            // worker — the message names the thing, and the printing continues on
            // whatever the saved one says (0027)
            png = null;
            note = "This design cannot be drawn yet: " + e.Message;
        }
        ct.ThrowIfCancellationRequested();
        PreviewPng = png;
        PreviewNote = note;
    }

    // --- saving ---

    [RelayCommand]
    private async Task SaveAsync()
    {
        Error = null;
        foreach (var element in Elements) element.Errors = ErrorBag.Empty;
        var elements = Snapshot();
        if (elements.Count == 0) { Error = "Place at least one thing on the label."; return; }

        _row.Elements = elements.SequenceEqual(_fromFields) ? null : elements;
        if (_save is null) { Complete(); return; }

        IsBusy = true;
        string? failure;
        try
        {
            failure = await _save();
            if (failure is null) { Complete(); return; }
        }
        finally { IsBusy = false; }

        // where the line is says where the mark goes (0027): an element is shown by
        // the box it belongs to, every other by the list beside it, and a line that
        // cannot be matched still reaches the owner, in words — nothing is lost
        var mine = new Dictionary<int, Dictionary<string, string>>();
        var beside = new List<string>();
        foreach (var (field, message) in _row.Errors.Entries)
        {
            var match = ElementField.Match(field);
            if (match.Success
                && int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) is {} number
                && number < Elements.Count)
            {
                if (!mine.TryGetValue(number, out var bag)) mine[number] = bag = [];
                bag[match.Groups[2].Value] = message;
            }
            else beside.Add(message);
        }
        foreach (var (number, bag) in mine) Elements[number].Errors = new ErrorBag(bag);
        if (mine.Count > 0) Selected = Elements[mine.Keys.Min()];
        Error = beside.FirstOrDefault() ?? (mine.Count > 0
            ? "Please correct the highlighted element. Nothing was saved."
            : failure);
    }
}

/// <summary>What the designer's toolbox offers to add (0027).</summary>
public sealed record DesignKind(string Kind, string Label, string Icon);
