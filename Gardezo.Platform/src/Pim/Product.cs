/*
 * Holds the fixed table of mixing products. Each product's receive frequency is C1·f1 + C2·f2, and
 * its type and side are derived from those coefficients. Lookups go by name, or by order and side.
 * The instance methods convert between transmit and receive frequencies and steps, and choose a
 * fixed-tone frequency for a sweep. The constructor is private, so this table holds every
 * instance, and name, JSON and type converters all resolve back to these shared objects.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using Gardezo.Platform.Extensions;

namespace Gardezo.Platform.Pim;

[JsonConverter(typeof(ProductJsonConverter))]
[TypeConverter(typeof(ProductConverter))]
public class Product
{
    /// <summary>
    /// With f1 = 935000 kHz and f2 = 960000 kHz, IM3L gives 2·935000 − 960000 = 910000 kHz and IM3H
    /// gives −935000 + 2·960000 = 985000 kHz.
    /// </summary>
    public static readonly List<Product> All = new()
    {
        new (name: "IM2L", order:  2, c1: -1, c2:  1),
        new (name: "IM2H", order:  2, c1:  1, c2:  1),
        new (name: "IM3L", order:  3, c1:  2, c2: -1),
        new (name: "IM3H", order:  3, c1: -1, c2:  2),
        new (name: "IM5L", order:  5, c1:  3, c2: -2),
        new (name: "IM5H", order:  5, c1: -2, c2:  3),
        new (name: "IM7L", order:  7, c1:  4, c2: -3),
        new (name: "IM7H", order:  7, c1: -3, c2:  4),
        new (name: "IM9L", order:  9, c1:  5, c2: -4),
        new (name: "IM9H", order:  9, c1: -4, c2:  5),
        new (name: "IM11L", order:  11, c1:  6, c2: -5),
        new (name: "IM11H", order:  11, c1: -5, c2:  6),
        new (name: "F1H2", order: 2, c1:  2, c2:  0),
        new (name: "F2H2", order: 2, c1:  0, c2:  2)
    };

    public readonly string Name;
    public readonly int Order;
    public readonly int C1;
    public readonly int C2;
    public readonly ProductType Type;
    public readonly ProductSide Side;

    private Product(string name, int order, int c1, int c2)
    {
        this.Name = name;
        this.Order = order;
        this.C1 = c1;
        this.C2 = c2;
        // Both coefficients nonzero gives IM. Only C1 nonzero gives F1H. A zero C1 gives F2H,
        // whatever C2 is.
        this.Type = this.C1 != 0 ? (this.C2 != 0 ? ProductType.IM : ProductType.F1H) : ProductType.F2H;
        // Odd orders are Low when C2 is negative (IM3L: C2 = −1). Even orders are Low when C1 is
        // negative (IM2L: C1 = −1). F1H2 (C1 = 2) is High.
        this.Side = (this.Order % 2 != 0) ? (this.C2 < 0 ? ProductSide.Low : ProductSide.High) : (this.C1 < 0 ? ProductSide.Low : ProductSide.High);
    }

    /// <summary>
    /// Only names of the form IM&lt;order&gt;L or IM&lt;order&gt;H can be reached this way. Orders
    /// not in the table, such as 4, give null.
    /// </summary>
    public static Product ByOrderAndSide(int order, ProductSide side)
    {
        return ByName("IM" + order + (side == ProductSide.Low ? "L" : "H"));
    }

    /// <summary>
    /// Matching is exact and case-sensitive, and a missing name returns null through List.Find.
    /// </summary>
    public static Product ByName(string name)
    {
        return All.Find(p => p.Name == name);
    }

    public double GetRxFrequency_kHz(double tx1Freq_kHz, double tx2Freq_kHz)
    {
        // For IM products the tones are sorted so that tx1 is the lower one, so the L and H
        // coefficients always apply to the lower and upper tone. IM3L with tx1 = 960000 and tx2 =
        // 935000 still gives 910000. Harmonics keep their assignment.
        if (Type == ProductType.IM && tx1Freq_kHz > tx2Freq_kHz)
            (tx1Freq_kHz, tx2Freq_kHz) = (tx2Freq_kHz, tx1Freq_kHz);

        // The sum is computed in decimal and rounded to a whole kHz using decimal's default
        // to-even rounding at midpoints.
        var result = C1 * (decimal)tx1Freq_kHz + C2 * (decimal)tx2Freq_kHz;
        return (double)(Math.Round(result));
    }

    /// <summary>
    /// Places the swept and fixed frequencies into the tx1 and tx2 slots according to which
    /// transmitter is swept.
    /// </summary>
    public double GetRxFrequency_kHz(TransmitterID txSweepID, double txFixed_kHz, double txSwept_kHz)
    {
        return (txSweepID == TransmitterID.Tx1) ? GetRxFrequency_kHz(txSwept_kHz, txFixed_kHz)
                                                : GetRxFrequency_kHz(txFixed_kHz, txSwept_kHz);
    }

    /// <summary>
    /// Inverts the Rx formula for the swept tone without the IM reordering. IM3L with Tx1 swept,
    /// fixed 960000 and Rx 910000 gives (910000 + 960000) / 2 = 935000. A zero coefficient for the
    /// swept tone, such as Tx1 on F2H2, throws DivideByZeroException.
    /// </summary>
    public double GetTxSweptFrequency_kHz(TransmitterID txSweepID, double txFixedFreq_kHz, double rxFreq_kHz)
    {
        var result = (txSweepID == TransmitterID.Tx1) ? ((decimal)rxFreq_kHz - C2 * (decimal)txFixedFreq_kHz) / C1
                                                      : ((decimal)rxFreq_kHz - C1 * (decimal)txFixedFreq_kHz) / C2;
        return (double)(Math.Round(result));
    }

    /// <summary>
    /// A Tx step of 100 kHz on IM3L with Tx1 swept moves Rx by |2|·100 = 200 kHz.
    /// </summary>
    public double GetRxFrequencyStep_kHz(TransmitterID txSweepID, double txStep_kHz)
    {
        return Math.Abs(txSweepID == TransmitterID.Tx1 ? C1 : C2) * txStep_kHz;
    }

    /// <summary>
    /// Inverse of the Rx step. With a zero coefficient the double division yields infinity or NaN
    /// instead of throwing.
    /// </summary>
    public double GetTxFrequencyStep_kHz(TransmitterID txSweepID, double rxStep_kHz)
    {
        return rxStep_kHz / Math.Abs(txSweepID == TransmitterID.Tx1 ? C1 : C2);
    }

    /// <summary>
    /// Picks the fixed tone's frequency from the swept tone's range edge and the Rx range edge,
    /// then clamps it into the fixed transmitter's range. IM3L with Tx1 swept from 925000 and Rx
    /// starting at 880000 gives (2·925000 − 880000) / 1 = 970000. Against a Tx2 range of [925000,
    /// 960000] that clamps to 960000.
    /// </summary>
    public double GetOptimalTxFixed_kHz(TransmitterID txSweepID, Range tx1Range_kHz, Range tx2Range_kHz, Range rxRange_kHz)
    {
        var C1a = Math.Abs(C1);
        var C2a = Math.Abs(C2);
        double value;

        if (txSweepID == TransmitterID.Tx1)
        {
            if (Side == ProductSide.Low)
                value = (C1a * tx1Range_kHz.Start - rxRange_kHz.Start) / C2a;
            else
                value = (rxRange_kHz.End + C1a * tx1Range_kHz.Start) / C2a;

            // Clamping keeps the fixed tone inside its transmitter's range even when the formula
            // lands outside it, including infinite results from a zero coefficient.
            if (value < tx2Range_kHz.Start) return tx2Range_kHz.Start;
            if (value > tx2Range_kHz.End) return tx2Range_kHz.End;
            return value;
        }
        else
        {
            if (Side == ProductSide.Low)
                value = (rxRange_kHz.Start + C2a * tx2Range_kHz.End) / C1a;
            else
                value = (C2a * tx2Range_kHz.End - rxRange_kHz.End) / C1a;

            if (value < tx1Range_kHz.Start) return tx1Range_kHz.Start;
            if (value > tx1Range_kHz.End) return tx1Range_kHz.End;
            return value;
        }
    }

    /// <summary>
    /// The hash comes from the name through GetStableHashCode, so it is the same in every process.
    /// Equals is not overridden, so equality is by reference, which matches because every instance
    /// lives in All.
    /// </summary>
    public override int GetHashCode() => Name.GetStableHashCode();
    public override string ToString() { return Name; }
}
