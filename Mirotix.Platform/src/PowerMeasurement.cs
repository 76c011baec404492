/*
 * Models a power measurement definition, with a frequency range in kHz and a CW or Modulated type,
 * and the result computed from X,Y points against it. Both classes raise PropertyChanged only when
 * a value actually changes. PowerMeasurementResult.Update converts each point's X to kHz, keeps
 * the points inside the definition's range, and turns Y values into linear power with 10^(Y/10).
 * For CW it then sums them; for Modulated it integrates them across the band and normalizes the
 * result to the IF bandwidth.
 */
using PointD = Gardezo.Platform.PointD;
using Mirotix.Platform.Units;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Mirotix.Platform {
    public class PowerMeasurement : INotifyPropertyChanged {
        private string m_label;
        private Range m_range_kHz;
        private PowerMeasurementType m_type;

        /// <summary>
        /// Label starts null and Type starts at the enum's default value until assigned.
        /// </summary>
        public PowerMeasurement(string id, Range range_kHz) {
            Id = id;
            Range_kHz = range_kHz;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; private set; }

        public string Label {
            get { return m_label; }
            set {
                if (m_label != value) {
                    m_label = value;
                    FirePropertyChanged("Label");
                }
            }
        }

        public Range Range_kHz {
            get { return m_range_kHz; }
            set {
                // Range has no == overload, so this compares references: assigning a different
                // Range object with the same values still raises the event.
                if ((m_range_kHz != value)) {
                    m_range_kHz = value;
                    FirePropertyChanged("Range_kHz");
                }
            }
        }

        public PowerMeasurementType Type {
            get { return m_type; }
            set {
                if (m_type != value) {
                    m_type = value;
                    FirePropertyChanged("Type");
                }
            }
        }

        /// <summary>
        /// The handler is copied first so that a subscriber removed between the null check and the
        /// call cannot lead to a null invocation.
        /// </summary>
        private void FirePropertyChanged(string propertyName) {
            var tmp = PropertyChanged;
            if (tmp != null)
                tmp(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class PowerMeasurementResult : INotifyPropertyChanged {
        private double m_power_dBm;
        private double? m_ifBandwidth_kHz;
        private double? m_hpBandwidth_kHz;
        private bool m_isValid;

        /// <summary>
        /// Power starts at negative infinity dB, which is zero linear power, while IsValid starts
        /// false.
        /// </summary>
        public PowerMeasurementResult(PowerMeasurement powerMeasurement) {
            Definition = powerMeasurement;
            m_power_dBm = double.NegativeInfinity;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public PowerMeasurement Definition { get; private set; }

        public double Power_dBm {
            get { return m_power_dBm; }
            private set {
                if (m_power_dBm != value) {
                    m_power_dBm = value;
                    FirePropertyChanged("Power_dBm");
                }
            }
        }

        public double? IFBandwidth_kHz {
            get { return m_ifBandwidth_kHz; }
            private set {
                if (m_ifBandwidth_kHz != value) {
                    m_ifBandwidth_kHz = value;
                    FirePropertyChanged("IFBandwidth_kHz");
                }
            }
        }

        public double? HPBandwidth_kHz {
            get { return m_hpBandwidth_kHz; }
            private set {
                if (m_hpBandwidth_kHz != value) {
                    m_hpBandwidth_kHz = value;
                    FirePropertyChanged("HPBandwidth_kHz");
                }
            }
        }

        /// <summary>
        /// Setting false also forces Power_dBm to negative infinity, which raises its own
        /// PropertyChanged before the one for IsValid; setting true leaves power untouched.
        /// </summary>
        public bool IsValid {
            get { return m_isValid; }
            set {
                if (m_isValid != value) {
                    m_isValid = value;
                    if (!value)
                        Power_dBm = double.NegativeInfinity;
                    FirePropertyChanged("IsValid");
                }
            }
        }

        /// <summary>
        /// Both bandwidths are stored first for every type, but only IFBandwidth enters the
        /// Modulated calculation. Each branch walks the points sequence once.
        /// </summary>
        public void Update(IEnumerable<PointD> points, Unit xUnit, Unit yUnit, double? ifbw_kHz, double? hpbw_kHz) {
            double Pavg = 0;
            IFBandwidth_kHz = ifbw_kHz;
            HPBandwidth_kHz = hpbw_kHz;
            switch (Definition.Type) {
                case PowerMeasurementType.CW:
                    // CW: every point whose X, converted to kHz, lies in Range_kHz adds 10^(Y/10).
                    // Contains also checks the Step grid, so with a non-zero Step only on-grid
                    // points count.
                    foreach (var point in points) {
                        if (Definition.Range_kHz.Contains(Frequency.Convert(Unit.kHz, point.X, xUnit)))
                            Pavg = Pavg + Math.Pow(10, point.Y / 10);
                    }
                    // Example: two in-range points at -10 give 0.1 + 0.1 = 0.2, so -6.99 dBm. With
                    // no point in range the sum stays 0, the log gives negative infinity, and
                    // IsValid still becomes true.
                    Power_dBm = 10 * Math.Log10(Pavg); // [mW]
                    IsValid = true;
                    break;
                case PowerMeasurementType.Modulated:
                    Console.WriteLine("[PowerMeasurementResult.cs] Update() {0}: {1}", "IFBandwidth_kHz", IFBandwidth_kHz);
                    // Without an IF bandwidth there is nothing to normalize to, so the result is
                    // marked invalid, which resets the power, and the method returns.
                    if (!IFBandwidth_kHz.HasValue) {
                        IsValid = false;
                        return;
                    }

                    // Collects the band to integrate: every in-range point plus linearly
                    // interpolated points at Start and End wherever a band edge falls between two
                    // samples.
                    List<PointD> selectedPoints = new List<PointD>();
                    // Points must arrive in ascending X. The first point has no previous point, so
                    // no Start point is interpolated before it.
                    var previousPoint = new PointD();
                    bool hasPrevious = false;
                    foreach (var point in points) {
                        if (Definition.Range_kHz.Contains(Frequency.Convert(Unit.kHz, point.X, xUnit))) {
                            // Entering the band: when the previous sample lay outside and this one
                            // is not exactly at Start, a point at Start, converted back into the X
                            // unit, is interpolated on the line between the two samples.
                            if (hasPrevious && !Definition.Range_kHz.Contains(Frequency.Convert(Unit.kHz, previousPoint.X, xUnit)) && Frequency.Convert(Unit.kHz, point.X, xUnit) != Definition.Range_kHz.Start) {
                                double x = Frequency.Convert(xUnit, Definition.Range_kHz.Start, Unit.kHz);
                                // Example: previous (90, -20), current (110, -10) and Start 100
                                // give y = -20 + 10 * (10 / 20) = -15.
                                double y = previousPoint.Y + (point.Y - previousPoint.Y) * ((x - previousPoint.X) / (point.X - previousPoint.X));
                                selectedPoints.Add(new PointD(x, y));
                            }
                            selectedPoints.Add(point);
                        } else if (Definition.Range_kHz.Contains(Frequency.Convert(Unit.kHz, previousPoint.X, xUnit))) {
                            if (Frequency.Convert(Unit.kHz, previousPoint.X, xUnit) == Definition.Range_kHz.End)
                                break;
                            double x = Frequency.Convert(xUnit, Definition.Range_kHz.End, Unit.kHz);
                            double y = previousPoint.Y + (point.Y - previousPoint.Y) * ((x - previousPoint.X) / (point.X - previousPoint.X));
                            selectedPoints.Add(new PointD(x, y));
                            break;
                        } else if (Frequency.Convert(Unit.kHz, previousPoint.X, xUnit) < Definition.Range_kHz.Start && Frequency.Convert(Unit.kHz, point.X, xUnit) > Definition.Range_kHz.End) {
                            // Low RBW, few points in display
                            double x = Frequency.Convert(xUnit, Definition.Range_kHz.Start, Unit.kHz);
                            // Both band edges are interpolated from this one pair of samples, and
                            // the walk continues without a break.
                            double y = previousPoint.Y + (point.Y - previousPoint.Y) * ((x - previousPoint.X) / (point.X - previousPoint.X));
                            selectedPoints.Add(new PointD(x, y));

                            x = Frequency.Convert(xUnit, Definition.Range_kHz.End, Unit.kHz);
                            y = previousPoint.Y + (point.Y - previousPoint.Y) * ((x - previousPoint.X) / (point.X - previousPoint.X));
                            selectedPoints.Add(new PointD(x, y));
                        }
                        // previousPoint advances on every sample, kept or not, so each step always
                        // compares neighbouring samples.
                        previousPoint = point;
                        hasPrevious = true;
                    }

                    // Trapezoid rule over the selected points: each neighbouring pair adds (p1 +
                    // p2) times its X gap in kHz, and the sum is halved once below. Fewer than two
                    // selected points leave the sum at 0.
                    for (int i = 0; i < selectedPoints.Count - 1; ++i)
                        Pavg = Pavg + (Math.Pow(10, (selectedPoints[i].Y / 10)) + Math.Pow(10, selectedPoints[i + 1].Y / 10)) * Frequency.Convert(Unit.kHz, selectedPoints[i + 1].X - selectedPoints[i].X, xUnit);   // Pow(10, point.Y/10)*RBW[kHz]
                    Pavg = Pavg / 2;

                    Power_dBm = 10 * Math.Log10(Pavg);
                    // Normalizes to the IF bandwidth and adds a fixed 2.34 dB. Example: points at
                    // 0 and 10 kHz, both at 0, give (1 + 1) * 10 / 2 = 10, which is 10 dB; with a
                    // 10 kHz IF bandwidth the result is 10 - 10 + 2.34 = 2.34. Power_dBm is set
                    // twice, so listeners may first see the unnormalized value.
                    Power_dBm = Power_dBm - 10 * Math.Log10(IFBandwidth_kHz.Value) + 2.34; // [mW/kHz]
                    IsValid = true;

                    break;
            }
        }

        private void FirePropertyChanged(string propertyName) {
            var tmp = PropertyChanged;
            if (tmp != null)
                tmp(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
