/*
 * Keeps the measured outcome of one limit definition against a trace of points and announces each
 * change through PropertyChanged so bound views can refresh. Update converts the limit's X window
 * into the chart's X unit, gathers maximum, minimum and average of the points inside it, stores
 * them, and only then asks the definition to test this object. The result is three-valued: true,
 * false, or null while the trace does not yet reach both window edges. Clearing IsValid forces a
 * failing result and makes later Update calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Gardezo.Platform.Units;

namespace Gardezo.Platform.Plots
{
    public class LimitResult : INotifyPropertyChanged
    {
        // --- 內部狀態 ---
        private PointD? m_maximum;
        private PointD? m_minimum;
        private double? m_average;
        private bool? m_isPassing;

        private bool m_isValid;
        private bool m_isSelected;
        private bool m_isTimeMode;

        public event PropertyChangedEventHandler? PropertyChanged;

        public Limit Definition { get; private set; }
        public PointD? Maximum { get => m_maximum; private set { if (m_maximum != value) { m_maximum = value; FirePropertyChanged(nameof(Maximum)); } } }
        public PointD? Minimum { get => m_minimum; private set { if (m_minimum != value) { m_minimum = value; FirePropertyChanged(nameof(Minimum)); } } }
        public double? Average { get => m_average; private set { if (m_average != value) { m_average = value; FirePropertyChanged(nameof(Average)); } } }
        public bool? IsPassing { get => m_isPassing; private set { if (m_isPassing != value) { m_isPassing = value; FirePropertyChanged(nameof(IsPassing)); } } }
        /// <summary>
        /// Turning validity off also forces IsPassing to false, and Update then returns early, so
        /// the last statistics stay frozen.
        /// </summary>
        public bool IsValid { get => m_isValid; set { if (m_isValid != value) { m_isValid = value; if (!value) IsPassing = false; FirePropertyChanged(nameof(IsValid)); } } }
        public bool IsSelected { get => m_isSelected; set { if (m_isSelected != value) { m_isSelected = value; FirePropertyChanged(nameof(IsSelected)); } } }

        /// <summary>
        /// 用以指示是否正處於時間標記限制模式
        /// </summary>
        public bool IsTimeMode { get => m_isTimeMode; set { if (m_isTimeMode != value) { m_isTimeMode = value; FirePropertyChanged(nameof(IsTimeMode)); } } }

        public LimitResult(Limit limit)
        {
            Definition = limit;
            // Runs before anyone can subscribe, so this change raises no visible notification.
            IsValid = true;
        }

        /// <summary>
        /// 傳入點列集合，根據限制定義計算結果
        /// </summary>
        public void Update(IEnumerable<PointD> points, Unit xUnit, Unit yUnit, double? p1_dBm, double? p2_dBm)
        {
            // An invalidated result keeps its last statistics and its forced false verdict.
            if (!IsValid) return;

            // 1. 計算 Max, Min, Average
            PointD? max = null;
            PointD? min = null;
            double sum = 0;
            int count = 0;
            bool hasPointsBeforeX1 = false;
            bool hasPointsAfterX2 = false;

            // 限制範圍 (若啟用 InfiniteX 或處於時間模式，則不限制 X 範圍)
            // X1/X2 定義單位可能與圖表不同，需轉換
            // Limit.X1 是 X 軸的數值，Limit.XUnit 是其單位
            // 這裡需要將 X1, X2 轉換到圖表的顯示單位進行比較
            double x1Val = Definition.IsInfiniteX || IsTimeMode ? double.NegativeInfinity : UnitExtensions.Convert(xUnit, Definition.X1, Definition.XUnit);
            // In infinite or time mode the window is minus to plus infinity, so every finite point
            // lies inside it and the edge flags below are not used.
            double x2Val = Definition.IsInfiniteX || IsTimeMode ? double.PositiveInfinity : UnitExtensions.Convert(xUnit, Definition.X2, Definition.XUnit);

            foreach (var p in points)
            {
                double xVal = p.X;
                double yVal = p.Y;

                if (IsTimeMode)
                {
                    // Time mode skips the window and edge checks and counts every point.
                    if (max == null || yVal > max.Value.Y) max = p;
                    if (min == null || yVal < min.Value.Y) min = p;
                    sum += yVal;
                    count++;

                    continue;
                }

                // Both bounds are inclusive, so a point exactly at X1 or X2 counts in the
                // statistics.
                if (xVal >= x1Val && xVal <= x2Val)
                {
                    // 找 Max
                    if (max == null || yVal > max.Value.Y) max = p;
                    // 找 Min
                    if (min == null || yVal < min.Value.Y) min = p;

                    sum += yVal;
                    count++;
                }

                if (xVal <= x1Val) hasPointsBeforeX1 = true;

                if (xVal >= x2Val)
                {
                    hasPointsAfterX2 = true;
                    // The first point at or past X2 ends the scan, and later points are not read.
                    break;
                }
            }

            Maximum = max;
            Minimum = min;
            // For Y values 2, 4 and 6 the average is 12 / 3 = 4; with no points in the window it
            // is null.
            Average = count > 0 ? sum / count : null;

            // 2. 判斷結果
            if (Definition.IsInfiniteX || IsTimeMode)
            {
                // 若是無限，則不需考慮 Edge (因為 X1=-Inf, X2=+Inf)
                IsPassing = Definition.Test(this, yUnit, p1_dBm, p2_dBm);
            }
            else
            {
                // Edge Case 判斷:
                // 測試未通過時直接採用測試結果
                // 測試通過時，必須點越過 X1 (存在 <= X1 的點) 且 點越過 X2 (存在 >= X2 的點)
                // 否則結果為 NULL (Pending)

                bool passRange = hasPointsBeforeX1 && hasPointsAfterX2;
                // The statistics are stored before this call because Test receives this object and
                // can read them.
                bool? testResult = Definition.Test(this, yUnit, p1_dBm, p2_dBm);

                if (testResult != true)
                {
                    IsPassing = testResult;
                }
                else if (!passRange)
                {
                    // For example, with X1 = 10 and X2 = 20 and points only from 12 to 18, a
                    // passing test still yields null.
                    IsPassing = null; // 尚未收集完整資料
                }
                else
                {
                    IsPassing = true;
                }
            }
        }

        private void FirePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
