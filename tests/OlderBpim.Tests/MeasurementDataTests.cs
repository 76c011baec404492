/*
 * Checks how MeasurementData.Update treats peaks when its metadata changes. A reset with the same
 * metadata keeps the IM3L peak, while an update configured for IM5L leaves only an IM5L peak key
 * and an empty Lead.
 */
using Gardezo.BPIM;
using Gardezo.Platform.Pim;
using MeasurementType = Gardezo.BPIM.MeasurementType;
using Range = Gardezo.Platform.Range;

namespace OlderBpim.Tests;

public class MeasurementDataTests
{
    private static MeasurementData Configured(Product product)
    {
        var data = new MeasurementData(true);
        data.Metadata[0] = new MeasurementMetadata(MeasurementType.PIM, product, 4, false, new Range(1730000, 1738000));
        // A null entry registers the product key with no peak point yet.
        data.Peak[product] = null;
        return data;
    }

    [Fact]
    public void A_reset_for_another_product_set_drops_the_old_peaks_and_a_plain_reset_keeps_them()
    {
        var im3 = Product.ByName("IM3L");
        var im5 = Product.ByName("IM5L");
        var data = new MeasurementData(true);
        data.Update(Configured(im3));
        var point = new MeasurementData(false);
        point.Peak[im3] = new MeasurementPoint(1730000, -110);
        point.Lead[im3] = point.Peak[im3];
        data.Update(point);

        // PIMMode.Reset outside Evaluation use: same metadata, no peaks; the next point reads Peak[IM3L].
        data.Update(new MeasurementData(true) { Metadata = data.Metadata });
        // −110 is the peak of the point applied before the reset.
        Assert.Equal(-110, data.Peak[im3].Y);

        data.Update(Configured(im5));
        Assert.Equal(new[] { im5 }, data.Peak.Keys);
        Assert.Empty(data.Lead);
    }
}
