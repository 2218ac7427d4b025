namespace PriveLio.Application.Posting;

/// <summary>
/// How a rest held beyond a lot's own stock is dated.
/// </summary>
public enum LotRest { NoDate, Earliest }
