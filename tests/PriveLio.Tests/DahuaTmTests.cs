/*
 * Checks that a weighed item encoded by DahuaTm.Item comes back unchanged through ParseItem,
 * including shelf life, tare and all three name lines, and that EncodeText refuses text outside
 * printable ASCII by throwing ArgumentException.
 */
using PriveLio.Hardware.Scales.Dahua;
using Xunit;

namespace PriveLio.Tests;

public class DahuaTmTests
{
    [Fact]
    public void An_item_sent_to_the_scale_reads_back_the_same()
    {
        var item = new DahuaTmItem(12, "0000012", 45000, DahuaTmItem.ByWeight, new[] { "Basmati Rice", "Loose", "" })
        { ShelfLifeDays = 30, Tare = 15 };

        // Item builds the scale's record and ParseItem reads it back, so each field below must
        // survive both directions.
        var back = DahuaTm.ParseItem(DahuaTm.Item(item));

        Assert.Equal(12, back.Plu);
        Assert.Equal(45000, back.Price);
        Assert.Equal(30, back.ShelfLifeDays);
        Assert.Equal(15, back.Tare);
        Assert.Equal(new[] { "Basmati Rice", "Loose", "" }, back.NameLines);
    }

    [Fact]
    public void Text_outside_printable_ascii_is_refused()
    {
        Assert.Throws<ArgumentException>(() => DahuaTm.EncodeText("چاول"));
    }
}
