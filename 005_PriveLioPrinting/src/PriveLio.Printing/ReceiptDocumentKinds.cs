/*
 * Receipt enums: Strong equals Large, Right equals End, and each paper width's value is its
 * millimetres.
 */
namespace PriveLio.Printing;

public enum Emphasis { None, Bold, Large, Strong = Large }
public enum LineAlign { Start, Center, End, Pair, Rule, Right = End }
public enum GraphicKind { Barcode, Qr, Logo }
public enum RowKind { Center, Pair, Text, Rule, Item, Feed, Barcode, Qr, Logo }

public enum PaperWidth
{
    Mm58 = 58,
    Mm76 = 76,
    Mm80 = 80,
}
