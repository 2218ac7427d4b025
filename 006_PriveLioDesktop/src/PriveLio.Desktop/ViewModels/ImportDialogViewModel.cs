using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using Microsoft.Win32;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Importing from a spreadsheet: choose the file, say which column holds which field, preview
/// what will be imported, then import in the background with a progress bar.
/// </summary>
public sealed partial class ImportDialogViewModel : DialogViewModel
{
    private static readonly ColumnOption NotInFile = new(-1, "— not in the file —");

    private readonly StoreApi _api;
    private readonly ImportKindDto _kind;
    private readonly Guid _commandId = Guid.NewGuid();

    private string _content = string.Empty;

    /// <summary>Which step the wizard is on; the steps visible are decided by it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OnFile), nameof(OnMap), nameof(OnPreview), nameof(OnRunning), nameof(OnDone))]
    private ImportStep _step = ImportStep.File;

    /// <summary>The file as it was chosen, shown back to the clerk.</summary>
    [ObservableProperty]
    private string? _fileName;

    /// <summary>A note about the file that is worth reading but not an error.</summary>
    [ObservableProperty]
    private string? _fileNote;

    /// <summary>The file's shape, once it has been read.</summary>
    [ObservableProperty]
    private string? _fileSummary;

    /// <summary>The date given to opening stock, as typed (dd-MM-yyyy).</summary>
    [ObservableProperty]
    private string _openingDate;

    /// <summary>Import the valid rows even if some have errors (the bad ones are left out).</summary>
    [ObservableProperty]
    private bool _skipErrors;

    /// <summary>What the import will do, once previewed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanImport), nameof(PreviewText), nameof(HasErrors))]
    private ImportPreviewDto? _preview;

    /// <summary>The import while it runs and once it has finished.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Progress), nameof(ProgressText), nameof(DoneText), nameof(DoneOk))]
    private ImportBatchDto? _batch;

    public ImportDialogViewModel(StoreApi api, ImportKindDto kind)
    {
        _api = api;
        _kind = kind;
        _content = string.Empty;
        _openingDate = DateTime.Now.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        Mappings = [];
    }

    public override string Title => _kind switch
    {
        ImportKindDto.Products => "Import products",
        ImportKindDto.Customers => "Import customers",
        ImportKindDto.Suppliers => "Import suppliers",
        ImportKindDto.OpeningStock => "Import opening stock",
        _ => "Import products",
    };

    public override double Width => 900;

    /// <summary>Whether the rows carry stock: products or opening stock.</summary>
    public bool IsStock => _kind is ImportKindDto.Products or ImportKindDto.OpeningStock;

    /// <summary>Whether the rows are customers or suppliers.</summary>
    public bool IsParties => _kind is ImportKindDto.Customers or ImportKindDto.Suppliers;

    /// <summary>Whether what is being filled in is existing items' opening stock.</summary>
    private bool IsOpeningStock => _kind == ImportKindDto.OpeningStock;

    /// <summary>What goes in the file, said before the columns are laid out.</summary>
    public string Intro => _kind switch
    {
        ImportKindDto.OpeningStock => "Opening stock for items already in PriveLio (imported without stock, or added by hand): one item per row, found by its scale item code (PLU), barcode or SKU, or its name. Each needs its unit cost. An item that has opening stock already is skipped, so nothing is added twice.",
        ImportKindDto.Customers => "One customer per row, with their phone, type, credit limit and what they owed before PriveLio.",
        ImportKindDto.Suppliers => "One supplier or distributor per row, with what the shop owed them before PriveLio.",
        _ => "One item per row. Each size or variant is its own row. Opening stock needs a unit cost so stock and profit are valued correctly.",
    };

    public bool OnFile => Step == ImportStep.File;
    public bool OnMap => Step == ImportStep.Map;
    public bool OnPreview => Step == ImportStep.Preview;
    public bool OnRunning => Step == ImportStep.Running;
    public bool OnDone => Step == ImportStep.Done;

    /// <summary>One row per PriveLio field, each with the file's columns to choose from.</summary>
    public ObservableCollection<FieldMapping> Mappings { get; }

    public bool HasErrors => Preview is { WithErrors: > 0 };

    /// <summary>Whether "Import" may be pressed: there is something to import, and anything with
    /// errors has been said it may be left out.</summary>
    public bool CanImport => Preview is { Ready: > 0 } p && (p.WithErrors == 0 || SkipErrors);

    /// <summary>What a row that is skipped is called on Preview and Done.</summary>
    public string SkippedLabel => IsOpeningStock ? "Skipped" : "Already there";

    public string SkippedCaption => IsOpeningStock ? "has stock, or none" : "skipped";

    public string PreviewText => Preview is { } p
        ? p.WithErrors > 0 && !SkipErrors
            ? $"{p.WithErrors} row(s) have errors. Correct them in the file and choose it again, or tick “Import the other rows”."
            : IsOpeningStock
                ? $"{p.Ready} item(s) will get their opening stock{(p.Existing > 0 ? $", {p.Existing} row(s) skipped (opening stock already there, or none on the row)" : string.Empty)}{(p.WithErrors > 0 ? $", {p.WithErrors} with errors left out" : string.Empty)}."
                : $"{p.Ready} row(s) will be imported{(p.Existing > 0 ? $", {p.Existing} already in PriveLio will be skipped" : string.Empty)}{(p.WithErrors > 0 ? $", {p.WithErrors} with errors left out" : string.Empty)}."
        : string.Empty;

    /// <summary>How far through the import is, 0 to 100.</summary>
    public double Progress => Batch is { Rows: > 0 } b ? 100.0 * b.Processed / b.Rows : 0;

    public string ProgressText => Batch is { } b
        ? $"{b.Processed:#,##0} of {b.Rows:#,##0} rows done · {b.Created:#,##0} added"
        : "Starting…";

    public bool DoneOk => Batch?.Status == "completed";

    public string DoneText => Batch is { } b
        ? b.Status == "completed"
            ? IsOpeningStock
                ? $"{b.Number}: {b.Created:#,##0} item(s) given opening stock, {b.Skipped:#,##0} skipped (opening stock already there, or none on the row), {b.Failed:#,##0} left out with errors."
                : $"{b.Number}: {b.Created:#,##0} added, {b.Skipped:#,##0} skipped (already in PriveLio), {b.Failed:#,##0} left out with errors."
            : $"{b.Number} stopped: {b.Error} {b.Created:#,##0} row(s) were added before it stopped and stay. Correct the file and import it again; rows already added are recognised and skipped."
        : string.Empty;

    partial void OnSkipErrorsChanged(bool value)
    {
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(PreviewText));
    }

    [RelayCommand]
    private async Task ChooseFileAsync()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "CSV or Excel files (*.csv;*.xlsx;*.xls)|*.csv;*.xlsx;*.xls|Text files (*.txt)|*.txt|All files (*.*)|*.*",
            Title = Title,
        };
        if (dialog.ShowDialog() == true)
        {
            await LoadFileAsync(dialog.FileName);
        }
    }

    /// <summary>Reads the file and works out its columns. An Excel workbook is opened, not
    /// re-read as text: the first sheet is the one that is imported.</summary>
    public async Task LoadFileAsync(string path)
    {
        Error = null;
        FileNote = null;

        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(path);
        }
        catch (IOException e)
        {
            Error = "The file could not be read: " + e.Message + " Close it in Excel and try again.";
            return;
        }

        if (Workbooks.IsWorkbook(bytes))
        {
            try
            {
                var first = Workbooks.Read(bytes);
                _content = first.Csv;
                if (first.Sheets > 1)
                {
                    FileNote = $"This workbook has {first.Sheets} sheets: only the first, “{first.Sheet}”, is imported.";
                }
            }
            catch (InvalidDataException e)
            {
                Error = "This Excel workbook could not be read (" + e.Message + "). " +
                        "If it has a password, remove it; or in Excel choose File › Save As › “CSV UTF-8 (Comma delimited)” and choose that file here.";
                return;
            }
        }
        else
        {
            // A text file that is not valid UTF-8 is read in the system's ANSI code page instead.
            try
            {
                _content = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                var legacy = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage);
                _content = legacy.GetString(bytes);
                FileNote = "This file is not saved as UTF-8. English text is fine, but Urdu may not come through: save it as “CSV UTF-8” in Excel if it has Urdu.";
            }
        }
        FileName = Path.GetFileName(path);

        if (await TryAsync(async () =>
        {
            var inspect = await _api.InspectImportAsync(new InspectImportRequest(_kind, FileName!, _content));
            BuildMapping(inspect);
            FileSummary = $"{FileName}: {inspect.Rows:#,##0} rows, {inspect.Headers.Count} columns (separated by {(inspect.Delimiter == "tab" ? "tabs" : "“" + inspect.Delimiter + "”")}).";
        }))
        {
            Step = ImportStep.Map;
        }
    }

    private void BuildMapping(InspectImportResponse inspect)
    {
        var columns = new List<ColumnOption> { NotInFile };
        for (var i = 0; i < inspect.Headers.Count; i++)
        {
            var sample = inspect.Sample.Select(r => i < r.Count ? r[i].Trim() : string.Empty)
                .FirstOrDefault(v => v.Length > 0);
            var heading = inspect.Headers[i].Trim().Length > 0 ? inspect.Headers[i].Trim() : "(no heading)";
            columns.Add(new ColumnOption(i, Letter(i) + " · " + heading + (sample is null ? string.Empty : $"  (e.g. {Shorten(sample)})")));
        }

        Mappings.Clear();
        foreach (var field in inspect.Fields)
        {
            var selected = inspect.SuggestedMapping.TryGetValue(field.Key, out var index)
                ? columns[index + 1]
                : NotInFile;
            Mappings.Add(new FieldMapping(field, columns, selected));
        }
    }

    [RelayCommand]
    private async Task PreviewAsync()
    {
        Preview = null;
        if (await TryAsync(async () =>
        {
            Preview = await _api.PreviewImportAsync(new PreviewImportRequest(_kind, FileName!, _content, Mapping(), Options()));
        }))
        {
            Step = ImportStep.Preview;
        }
    }

    [RelayCommand]
    private void BackToMapping() => Step = ImportStep.Map;

    [RelayCommand]
    private void BackToFile()
    {
        Step = ImportStep.File;
        Preview = null;
    }

    [RelayCommand]
    private async Task StartAsync()
    {
        ImportBatchDto? started = null;
        if (!await TryAsync(async () =>
        {
            started = await _api.StartImportAsync(new StartImportRequest(_commandId, _kind, FileName!, _content, Mapping(), Options()));
        }))
        {
            return;
        }

        Batch = started;
        Step = ImportStep.Running;

        // Follow the batch until it finishes, so a large sheet shows how far it has got.
        while (!Result.IsCompleted && Batch?.Status is "queued" or "running")
        {
            await Task.Delay(700);
            try
            {
                Batch = await _api.ImportAsync(Batch!.Id);
            }
            catch (Exception e) when (e is ApiException or StoreUnreachableException)
            {
                // A dropped poll is not an error: the import carries on, so try again.
            }
        }

        Step = ImportStep.Done;
    }

    [RelayCommand]
    private void Finish() => Complete();

    private Dictionary<string, int> Mapping() =>
        Mappings.Where(m => m.Selected.Index >= 0).ToDictionary(m => m.Field.Key, m => m.Selected.Index);

    private ImportOptionsDto Options() => new(Parse.Date(OpeningDate), SkipErrors);

    private static string Letter(int index)
    {
        var letters = string.Empty;
        for (var n = index + 1; n > 0; n = (n - 1) / 26)
        {
            letters = (char)('A' + (n - 1) % 26) + letters;
        }

        return letters;
    }

    private static string Shorten(string text) => text.Length <= 22 ? text : text[..21] + "…";
}
