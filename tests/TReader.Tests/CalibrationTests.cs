/*
 * Checks CAL's calibration curves and tTORQ's tightening tracker. Both are reached through their
 * type names, so their state is static and carries over between tests. For that reason each curve
 * test first calls CAL.initial with the shared coefficients K, and each tracker test calls
 * tTORQ.restart before it feeds samples. Most expected values are worked out by hand from the
 * stored formula: the fits are given points that lie exactly on that curve, and the tracker is
 * given ramps whose averages and 80% shares are easy to compute.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using dalveLix;
using prilaRix;
using Xunit;

namespace TReader.Tests
{
    /// <summary>Jobs 13 and 14: calibration curves and the tightening tracker.</summary>
    public class CalibrationTests
    {
        // Stored coefficients of torque = (1024 a / KB + 1024 a^2 / KA^2 + KC / 256) / 10^fp.
        static readonly int[] K = { 4096, 2048, 512, 4096, 2048, 512, 0, 0, 77 };

        /// <summary>
        /// Builds the bound row list that getMinErrCurve and getMinErrLinear take by ref, one
        /// Torque per tuple, in argument order so that row positions in a result match the call.
        /// </summary>
        static ObservableCollection<Torque> Rows(params (int adc, float torq0, bool sel)[] rows)
        {
            return new ObservableCollection<Torque>(rows.Select(r => new Torque { adc = r.adc, torq0 = r.torq0, sel = r.sel }));
        }

        [Fact]
        public void InitialCurveConvertsBothWaysAndIsLinearBelowKD()
        {
            CAL.initial(2, 200f, K, false);
            Assert.Equal(3, CAL.CWK.way);
            // At 6400 counts, 1024·6400/2048 = 3200, 1024·6400²/4096² = 2500 and 512/256 = 2.
            // Their sum is 5702, and dividing by 10² gives 57.02. The counter-clockwise curve
            // gives the same value with the opposite sign.
            Assert.Equal(57.02, CAL.adc2torque(6400, ref CAL.CWK), 6);
            Assert.Equal(-57.02, CAL.adc2torque(-6400, ref CAL.CCWK), 6);
            // Converting torque to counts and back is only expected to land within 0.1, because
            // torq2ADC returns a whole number of counts.
            int adc = CAL.torq2ADC(123.45, int.MaxValue, ref CAL.CWK);
            Assert.InRange(CAL.adc2torque(adc, ref CAL.CWK), 123.35, 123.55);

            int kd = CAL.CWK.KD;
            Assert.InRange(CAL.adc2torque(kd, ref CAL.CWK), 19.99, 20.01); // 10% of full scale
            Assert.True(CAL.CWK.K0 > 0);
            // Below the breakpoint the curve must be a straight line through zero: half the counts
            // give half the torque, to two decimals.
            Assert.Equal(CAL.adc2torque(kd, ref CAL.CWK) / 2, CAL.adc2torque(kd / 2, ref CAL.CWK), 2);
        }

        [Fact]
        public void MinErrCurveRecoversTheQuadraticAndTheLowPoint()
        {
            CAL.initial(2, 200f, K, false);
            // Every row lies on the stored curve. For example, 1280 counts give 640 + 100 + 2 =
            // 742, 2560 give 1682, 3840 give 2822, and 12800 give 6400 + 10000 + 2 = 16402.
            var rows = Rows((1280, 7.42f, true), (2560, 16.82f, true), (3840, 28.22f, true), (6400, 57.02f, true), (12800, 164.02f, true));
            int[] rst = CAL.getMinErrCurve(ref rows, 100, true);
            // The fit must return the stored KA, KB and KC and put KD at 2560. That row's 16.82 is
            // 8.41% of the 200 range, the selected value closest to 10%.
            Assert.Equal(new[] { 4096, 2048, 512, 2560 }, rst.Take(4));
            Assert.Equal(3, rst[5]); // a triple passed the 8% floor and the near-10% check
            // rst[4] packs three byte-wide values, and the test only requires one of them to be 1.
            Assert.Contains(1, new[] { rst[4] >> 16, (rst[4] >> 8) & 0xFF, rst[4] & 0xFF });
            rows.Add(new Torque { adc = 0, torq0 = 0f, sel = true }); // a zero-load point
            // Adding a zero-load row must leave the whole result unchanged.
            Assert.Equal(rst, CAL.getMinErrCurve(ref rows, 100, true));

            // With a 200 range, 10% is 20. The list holding 23.9 passes, while 50, 24.1 and 15.9
            // all fail, so the accepted band around 20 reaches 23.9 but not 24.1 or 15.9.
            Assert.True(CAL.checkP10P(new List<double> { 50, 23.9 }, 200));
            Assert.False(CAL.checkP10P(new List<double> { 50, 24.1, 15.9 }, 200));
        }

        [Fact]
        public void CurveFittingAkiPassesThroughThreePoints()
        {
            // The first array holds the y values of 3x² + 2x + 1 (6, 17 and 34) and the second
            // holds their x values. The coefficients come back highest power first and are rounded
            // to 9 places to absorb floating-point error.
            double[] r = CAL.curveFittingAKI(new[] { 6.0, 17.0, 34.0 }, new[] { 1.0, 2.0, 3.0 }); // 3x^2 + 2x + 1
            Assert.Equal(new[] { 3.0, 2.0, 1.0 }, r.Select(v => System.Math.Round(v, 9)));
        }

        [Fact]
        public void MinErrLinearPicksTheBestSelectedSinglePointSlope()
        {
            // Rows 1 and 2 share a slope of 10 per 1000 counts, and row 3 is 2% above it. Row 0
            // has half that slope but is unselected, so it must not win.
            var rows = Rows((1000, 5f, false), (1000, 10f, true), (2000, 20f, true), (3000, 30.6f, true));
            int[] rst = CAL.getMinErrLinear(ref rows, 100);
            // A coefficient of 1024 maps 1000 counts to 1024·1000/1024 = 1000 hundredths, which is
            // the 10 of the chosen rows.
            Assert.Equal(1024, rst[0]);
            // The result names row 1, the first selected row with the best slope, with bit 0x8000
            // set alongside the index.
            Assert.Equal(1 | 0x8000, rst[3]);
        }

        [Fact]
        public void LowKIsTheSlopeThroughTheBreakpoint()
        {
            var kk = new KPARMS { KA = 4096, KB = 2048, KC = 512, KD = 2560 };
            Assert.Equal(1558, CAL.calcLowK(ref kk)); // 1024 * 2560 / 1682, truncated
            kk.KD = 0;
            // With no breakpoint the low slope falls back to KB, and when KB is also zero it falls
            // back to KA.
            Assert.Equal(2048, CAL.calcLowK(ref kk));
            kk.KB = 0;
            Assert.Equal(4096, CAL.calcLowK(ref kk));
        }

        [Fact]
        public void TorqueRaisesPropertyChanged()
        {
            var names = new List<string>();
            var t = new Torque();
            t.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            t.torq0 = 1f;
            t.sel = true;
            // Each setter raises PropertyChanged with its own property name, in the order the
            // properties were set.
            Assert.Equal(new[] { "torq0", "sel" }, names);
        }

        /// <summary>
        /// In the tests below, trackTroq returns 0 while an averaging window is still filling, 1
        /// when a window completes, and 2 when a peak becomes final.
        /// </summary>
        static int Track(uint seqno, float torque, out double value, out double pValue, out double p80Time)
        {
            return tTORQ.trackTroq(seqno, torque, out value, out pValue, out p80Time);
        }

        [Fact]
        public void TrackAveragesEachWindowAndSmoothsSmallSteps()
        {
            CAL.initial(2, 200f, K, false);
            tTORQ.setAverageCount(4);
            double value, pValue, p80;
            tTORQ.restart(SMODE.TRACK, 0.8f, true, 5f, 0f);
            Track(1, 50f, out value, out pValue, out p80);
            // The sample of 50 fed before this restart must be dropped, since the next window has
            // to average exactly 10.
            tTORQ.restart(SMODE.TRACK, 0.8f, true, 5f, 0f);
            for (uint s = 1; s <= 3; s++) Assert.Equal(0, Track(s, 10f, out value, out pValue, out p80));
            // With an average count of 4, samples 1 to 3 return 0 and the fourth completes the
            // window.
            Assert.Equal(1, Track(4, 10f, out value, out pValue, out p80));
            Assert.Equal(10.0, value, 6);
            for (uint s = 5; s <= 8; s++) Track(s, 10.04f, out value, out pValue, out p80);
            // The next window averages 10.04, but that small 0.04 step is reported as 10.004, one
            // tenth of the way from 10.
            Assert.Equal(10.004, value, 6);
            // Tracking mode records no peak.
            Assert.Equal(0f, tTORQ.peak);
        }

        [Fact]
        public void PeakIsCapturedThenFinalAfter500StepsWithItsP80Time()
        {
            CAL.initial(2, 200f, K, false);
            tTORQ.setAverageCount(4);
            tTORQ.restart(SMODE.PEAK, 0.8f, true, 5f, 0f);
            double value, pValue, p80 = 0;
            int exit = 0;
            // A ramp of 0.2 per step reaches 20 at step 100, which also closes a four-sample
            // window.
            for (uint s = 1; s <= 100; s++) exit = Track(s, s * 0.2f, out value, out pValue, out p80);
            Assert.Equal(1, exit);
            Assert.Equal(20f, tTORQ.peak);
            // The window from 81 to 84 averages 16.5, the first at or above 16 (80% of 20), while
            // the window from 77 to 80 averages 15.7. The value 16 equals the 100 − 84 steps from
            // there to the peak.
            Assert.Equal(16, p80); // the first rising average at 80% ended at 84
            uint final = 0;
            // Zero torque follows the peak. The loop stops at the first sample that returns 2,
            // expected at 604, a window end 504 steps after the peak, still reporting 20.
            for (uint s = 101; s <= 700 && final == 0; s++)
                if (Track(s, 0f, out value, out pValue, out p80) == 2) { final = s; Assert.Equal(20.0, pValue); }
            Assert.Equal(604u, final);

            // Although called on an instance, reset clears the static peak and captured flag.
            new tTORQ().reset();
            Assert.Equal(0f, tTORQ.peak);
            Assert.False(tTORQ.captured);
        }

        [Fact]
        public void FirstPeakIsTakenWhenTorqueDropsBelowItsShare()
        {
            CAL.initial(2, 200f, K, false);
            tTORQ.restart(SMODE.fPEAK, 0.8f, true, 5f, 0f);
            double value, pValue, p80;
            for (uint s = 1; s <= 100; s++) Assert.NotEqual(2, Track(s, s * 0.2f, out value, out pValue, out p80));
            // 16.5 is still above 16, which is 80% of the 20 peak, so nothing is final yet.
            Assert.NotEqual(2, Track(101, 16.5f, out value, out pValue, out p80));
            // 15.5 falls below that share, so the first peak of 20 at sequence 100 becomes final.
            Assert.Equal(2, Track(102, 15.5f, out value, out pValue, out p80));
            Assert.Equal(20.0, pValue);
            Assert.Equal(20f, tTORQ.firstPeak);
            Assert.Equal(100u, tTORQ.fPeakSQ);

            // counter-clockwise: the release is judged on the magnitude too
            tTORQ.restart(SMODE.fPEAK, 0.8f, true, 10f, 0f);
            // This ramp falls by 5 per step, down to −60 at step 12.
            for (uint s = 1; s <= 12; s++) Assert.NotEqual(2, Track(s, s * -5f, out value, out pValue, out p80));
            // −40 has a magnitude of 40, below 48 (80% of 60), so the first peak of −60 at step 12
            // is taken.
            Assert.Equal(2, Track(13, -40f, out value, out pValue, out p80));
            Assert.Equal(-60.0, pValue);
            Assert.Equal(12u, tTORQ.fPeakSQ);
        }
    }
}
