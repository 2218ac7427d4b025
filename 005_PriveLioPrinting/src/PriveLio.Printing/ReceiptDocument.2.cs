namespace PriveLio.Printing;

public enum ColumnKind { Text, Money, Qty, Count, Date, Percent }
public enum Emphasis { None, Bold, Large }
public enum LineAlign { Start, Center, End, Pair, Rule }
public enum GraphicKind { Barcode, Qr, Logo }
public enum RowKind { Center, Pair, Text, Rule, Item, Feed, Barcode, Qr, Logo }

public enum PaperWidth
{
    Mm58 = 58,
    Mm76 = 76,
    Mm80 = 80,
}
