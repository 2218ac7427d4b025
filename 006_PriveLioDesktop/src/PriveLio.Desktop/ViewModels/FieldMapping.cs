/*
 * Pairs one import field with its list of column choices and the chosen column. Changes to the
 * choice raise change notifications through the toolkit-generated Selected property.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class FieldMapping : ObservableObject
{
    private readonly ImportFieldDto _field;
    private readonly IReadOnlyList<ColumnOption> _columns;

    [ObservableProperty]
    private ColumnOption _selected;

    public FieldMapping(ImportFieldDto importField, IReadOnlyList<ColumnOption> columns, ColumnOption selected)
    {
        _field = importField;
        _columns = columns;
        // Assigns the backing field directly, so setting the initial choice raises no change
        // notification.
        _selected = selected;
    }

    public ImportFieldDto Field => _field;
    /// <summary>
    /// Required fields get a trailing asterisk: a label "Name" becomes "Name *".
    /// </summary>
    public string Label => _field.Required ? _field.Label + " *" : _field.Label;
    public IReadOnlyList<ColumnOption> Columns => _columns;
}
