namespace PriveLio.Application.Reporting;

public sealed partial class StockReportService
{
}
