/*
 * Turns raw ADC counts into torque, and fits calibration constants from measured rows. initial
 * loads the clockwise and counter-clockwise constant sets into static state, fills in each missing
 * KD by searching with torq2ADC, and then derives the low-range slope K0 with calcLowK. adc2torque
 * and torq2ADC then map between ADC and torque through that state. getMinErrCurve fits a quadratic
 * through every qualifying triple of selected rows and keeps the one with the least spread of
 * percent errors. getMinErrLinear picks the best single slope instead. Both fitters read the
 * static maxTorq, maxPT and fixP, so initial must run before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace prilaRix
{
    public class fPPivot
    {
        /// <summary>
        /// Stores a running average taken while torque is rising, keyed by the reading sequence
        /// number at which it was produced.
        /// </summary>
        public uint seqno;
        public float torque;
        public byte type;
    }

    /// <summary>
    /// Constants for one calibration curve: torque scaled by fix equals 1024·adc/KB ± 1024·adc²/KA²
    /// + KC/256, where the sign follows KA. Below adc KD, the straight slope K0 is used instead of
    /// the curve.
    /// </summary>
    public class KPARMS
    {
        public int KA = 0;
        public int KB = 0;
        public int KC = 0;
        public int KD = 0;
        public int K0 = 0;
        public int way = 0;
        public bool p10 = true;
    }

    public class CAL
    {
        public static  KPARMS CWK = new KPARMS() { KA = 0, KB = 0, KC = 0, KD = 0 };
        public static KPARMS CCWK = new KPARMS() { KA = 0, KB = 0, KC = 0, KD = 0 };
        public static KPARMS NCWK = new KPARMS() { KA = 0, KB = 0, KC = 0, KD = 0 };
        public static KPARMS NCCWK = new KPARMS() { KA = 0, KB = 0, KC = 0, KD = 0 };
        public static int[] FIT = new int[2];

        /// <summary>
        /// Set by initial to 10^fp; adc2torque divides the fixed-point result by it.
        /// </summary>
        public static double fix = 1;
        public static int  lowKTHR = 0;
        public static UInt16 lastCalDate = 0;

        public static  int fixP = 0;
        public static  float maxTorq = 0f;
        public static  string fixFMT = "";
        public static  float pbBase = 100f;
        public static  int maxPT = 32;
        /// <summary>
        /// One digit of the tenths place: 10/10^fp, so fp=2 gives 0.1 and fp=1 gives 1.
        /// </summary>
        public static  double granularity = 0.1;

        /// <summary>
        /// Returns the straight-line slope that meets the curve exactly at adc=KD, so the low
        /// segment and the curve join without a step. Y is 256 times the curve value at KD (X =
        /// KD·2^18), and X/Y reduces to 1024·KD/curve(KD), which is the K0 for which adc2torque's
        /// fADC/K0 equals the curve value there. It falls back to KB when KD is 0, and to KA when
        /// KB is 0.
        /// </summary>
        public static  int calcLowK(ref KPARMS KK)
        {
            long X, Y, XX;
            int res = 0;
            if (KK.KB != 0)
            {
                if (KK.KD != 0)
                {
                    long KD = KK.KD;
                    X = (KD << (10 + 8));
                    XX = X / KK.KA;
                    XX *= KD;
                    XX /= KK.KA;
                    Y = X / KK.KB;
                    // The quadratic term takes KA's sign, matching adc2torque.
                    if (KK.KA > 0) Y += XX;
                    else Y -= XX;
                    Y += KK.KC;
                    Y = X / Y;
                    res = (int)Y;
                }
                else res = KK.KB;
            }
            else res = KK.KA;
            return res;
        }

        /// <summary>
        /// K has the layout: 0–2 hold the CW KA, KB and KC; 3–5 hold the same for CCW; 6 and 7 hold
        /// the CW and CCW KD; 8 holds the date word. For example, fp=2 gives fix 100, format "F2"
        /// and granularity 0.1.
        /// </summary>
        public static void initial(int fp, float maxTorque, int[] K, bool linearUnder10P)
        {
            fix = Math.Pow(10, fp);
            fixP = fp;
            maxTorq = maxTorque;
            fixFMT = String.Format("F{0}", fp);
            granularity = 10 / Math.Pow(10, fp);
            CWK.KA = K[0];
            CWK.KB = K[1];
            CWK.KC = K[2];
            CWK.KD = K[6];
            pbBase = (float)(maxTorq / 100);
            if (CWK.KB > 0) CWK.way = 3;
            else CWK.way = 1;

            CCWK.KA = K[3];
            CCWK.KB = K[4];
            CCWK.KC = K[5];
            CCWK.KD = K[7];
            if (CCWK.KB > 0) CCWK.way = 3;
            else CCWK.way = 1;

            lastCalDate = (ushort)K[8];

            // KD has to be found before K0. During this search KD is still 0, so adc2torque never
            // takes the K0 branch and uses only the curve. The value found is the ADC at which the
            // curve reaches 10% of maxTorque.
            if (CWK.KD == 0)
            {
                double tmpV = maxTorque / 10;
                CWK.KD = torq2ADC(tmpV, Int32.MaxValue, ref CWK);
            }

            CWK.K0 = calcLowK(ref CWK);
            if (CCWK.KD == 0)
            {
                double tmpV = maxTorque / 10;
                CCWK.KD = torq2ADC(tmpV, Int32.MaxValue, ref CCWK);
            }
            CCWK.K0 = calcLowK(ref CCWK);

            // The N sets are emptied on every call, whatever K holds.
            NCWK.K0 = 0;
            NCWK.KA = 0;
            NCWK.KB = 0;
            NCWK.KC = 0;
            NCWK.KD = 0;
            NCCWK.K0 = 0;
            NCCWK.KA = 0;
            NCCWK.KB = 0;
            NCCWK.KC = 0;
            NCCWK.KD = 0;
        }

        /// <summary>
        /// Works on |adc| and restores the sign at the end. KA of 0 means no calibration and yields
        /// 0. KB of 0 selects a pure linear slope of KA. Otherwise readings below KD use the K0
        /// slope when it is positive, and the rest use the full quadratic. Example: KB=0, KA=2048,
        /// adc=100 gives fADC 102400, down 50, and with fix 10 the result is 5.0.
        /// </summary>
        public static double adc2torque(int adc, ref KPARMS KK)
        {
            double fADC, down, tmH;
            double tmpADC = Math.Abs(adc);
            fADC = tmpADC * 1024;
            if (KK.KA == 0) return 0;
            else
            {
                if (KK.KB == 0)
                {
                    down = (fADC / KK.KA);
                }
                else
                {
                    if (tmpADC < KK.KD && KK.K0 > 0)
                    {
                        down = fADC / KK.K0;
                    }
                    else
                    {
                        tmH = fADC / KK.KA;
                        tmH *= tmpADC;
                        tmH /= KK.KA;

                        down = fADC / KK.KB;
                        if (KK.KA < 0) down -= tmH;
                        else down += tmH;

                        tmH = KK.KC;
                        tmH /= 256;
                        down += tmH;
                    }
                }

                double res = down / fix;
                if (adc < 0) res = -res;
                return res;
            }
        }

        /// <summary>
        /// Binary search for the ADC whose torque matches target; it assumes torque rises with ADC.
        /// The step starts at half of adcX and halves on every pass, moving down when the computed
        /// torque overshoots and up otherwise, until the step reaches 0. Starting from
        /// Int32.MaxValue, this takes about 31 evaluations.
        /// </summary>
        public static int torq2ADC(double target, int adcX, ref KPARMS KK)
        {
            double back;
            int offset = adcX;
            while (offset > 0)
            {
                offset >>= 1;
                back = adc2torque(adcX, ref KK);
                if (back > target) adcX -= offset; else adcX += offset;
            }
            return adcX;
        }

        /// <summary>
        /// Solves y = a·x² + b·x + c through three points and returns {a, b, c}. The coefficient a
        /// comes from Cramer's rule on the differences from point 0, b comes from the x0–x2 pair
        /// once a is known, and c comes from point 0. A zero denominator gives 0 for that
        /// coefficient. Example: (0,0), (1,1), (2,4) gives X[8]=-2, a=1, b=0, c=0.
        /// </summary>
        public static double[] curveFittingAKI(double[] yVal, double[] xVal)
        {
            double[] X = new double[9];
            double[] R = new double[3];

            X[0] = yVal[1] - yVal[0];
            X[1] = xVal[2] - xVal[0];
            X[2] = yVal[2] - yVal[0];
            X[3] = xVal[1] - xVal[0];

            X[4] = xVal[2] - xVal[0];
            X[5] = xVal[1] * xVal[1] - xVal[0] * xVal[0];

            X[6] = xVal[1] - xVal[0];
            X[7] = xVal[2] * xVal[2] - xVal[0] * xVal[0];

            X[8] = X[4] * X[5] - X[6] * X[7];

            if (X[8] == 0) R[0] = 0;
            else R[0] = (X[0] * X[1] - X[2] * X[3]) / X[8];

            X[0] = yVal[2] - yVal[0];

            X[1] = R[0] * (xVal[2] * xVal[2] - xVal[0] * xVal[0]);
            X[2] = xVal[2] - xVal[0];

            if (X[2] == 0) R[1] = 0;
            else R[1] = (X[0] - X[1]) / X[2];

            X[0] = yVal[0];
            X[1] = R[0] * xVal[0] * xVal[0];
            X[2] = R[1] * xVal[0];

            R[2] = X[0] - X[1] - X[2];

            return R;
        }

        /// <summary>
        /// True if any value lies within 20% of a tenth of maxTorq. With maxTorq 100, that means
        /// |t| strictly between 8 and 12.
        /// </summary>
        public static bool checkP10P(List<double> vlist, double maxTorq)
        {
            double offset;
            double baseTorq = maxTorq / 10d;
            foreach (double torq in vlist)
            {
                offset = Math.Abs((Math.Abs(torq) - baseTorq) / baseTorq);
                if (offset < 0.2) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns six ints: KA, KB, KC, the low ADC from getLoADC, the packed triple key, and
        /// flags. Flag bit 0 means some triple cleared the 8% floor; bit 1 means one near the 10%
        /// point was added. With no qualifying triple, every entry except the flags stays 0, and
        /// getLoADC then examines row 0.
        /// </summary>
        public static int[] getMinErrCurve(ref ObservableCollection<Torque> DDS, double fpDiv, bool p10p)
        {
            double[] xVal = new double[maxPT];
            double[] yVal = new double[maxPT];
            int nCurve = 0;
            int indexKey;

            Dictionary<int, double> curves = new Dictionary<int, double>();
            int i, k, p;
            int selected;
            float dval;
            double minErr = 99999;
            double[] rst = new double[6];

            //fix all values for calc.
            i = 0;
            foreach (Torque d0 in DDS)
            {
                if (i < maxPT)
                {
                    dval = (float)fpDiv;
                    dval *= d0.torq0;
                    dval = Math.Abs(dval);
                    // Going through the float's string form keeps its short decimal value;
                    // widening the float directly would carry binary noise such as 0.1f becoming
                    // 0.100000001490116.
                    yVal[i] = Convert.ToDouble(dval.ToString());
                    xVal[i] = Math.Abs(d0.adc);
                }
                else break;
                i++;
            }

            selected = DDS.Count;
            if (selected > maxPT) selected = maxPT;
            i = 0;
            while (i < selected)
            {
                if (!DDS[i].sel) { i++; continue; }
                k = i + 1;

                while (k < selected)
                {
                    if (!DDS[k].sel) { k++; continue; }

                    p = k + 1;

                    while (p < selected)
                    {
                        if (!DDS[p].sel) { p++; continue; }
                        // Each index is below maxPT (32), so 8 bits per index are enough and the
                        // key is unique for every ordered triple i<k<p.
                        indexKey = (i << 16) + (k << 8) + p;

                        if (!curves.ContainsKey(indexKey))
                        {
                            List<double> v4 = new List<double>() { Math.Abs(DDS[i].torq0), Math.Abs(DDS[k].torq0), Math.Abs(DDS[p].torq0) };
                            // Triples with any point under 8% of maxTorq are dropped. When p10p is
                            // set, a triple must also contain a point near 10% of maxTorq.
                            double baseTorq = maxTorq * 0.08;
                            if (v4.Min() >= baseTorq)
                            {
                                nCurve |= 1;
                                if (p10p)
                                {
                                    if (checkP10P(v4, maxTorq))
                                    {
                                        curves.Add(indexKey, 99.9);
                                        nCurve |= 2;
                                    }
                                }
                                else
                                {
                                    curves.Add(indexKey, 99.9);
                                }
                            }                        
                        }

                        p++;
                    }
                    k++;
                }
                i++;
            }

            //Curve fitting
            List<int> cList = new List<int>(curves.Keys);
            bool dir = false;
            foreach (int cKey in cList)
            {
                i = (cKey >> 16);
                k = (cKey >> 8) & 0xFF;
                p = (cKey & 0xFF);

                double[] xADC = new double[] { xVal[i], xVal[k], xVal[p] };
                double[] yTorq = new double[] { yVal[i], yVal[k], yVal[p] };

                double[] rstC = curveFittingAKI(yTorq, xADC);

                //only KA has sign. others curves must put signed.
                dir = rstC[0] < 0;
                // This inverts a = 1024/KA², b = 1024/KB and c = KC/256 from KPARMS, so KA =
                // √(1024/|a|) carrying the sign of a, KB = 1024/b and KC = 256·c.
                rstC[0] = Math.Round(Math.Sqrt(1024 / Math.Abs(rstC[0])));
                if (dir) rstC[0] = -rstC[0];
                    
                rstC[1] = Math.Round(1024 / rstC[1]);
                rstC[2] = Math.Round(256 * rstC[2]);

                int KA = (int)rstC[0];
                int KB = (int)rstC[1];
                int KC = (int)rstC[2];
                int curADC = (int)xADC.Min();


                //large errors calculation.
                double err, ext = 0;
                // KD is left at 0 here, so adc2torque evaluates the pure curve for every row.
                KPARMS fK = new KPARMS();
                fK.KA = (int)rstC[0];
                fK.KB = (int)rstC[1];
                fK.KC = (int)rstC[2];
                
                //calculate sum(Err^2) 
                List<double> errList = new List<double>();
                foreach (Torque lDD in DDS)
                {
                    // A zero torque has no percent error, so it is left out as in getMinErrLinear.
                    if (!lDD.sel || lDD.torq0 == 0) { continue; }
                    double trqV2 = Math.Abs(lDD.torq0);
                    double adcV2 = Math.Abs(adc2torque(lDD.adc, ref fK));
                        adcV2 = Math.Round(adcV2, fixP);
                    err = Math.Abs(100 * (adcV2 - trqV2) / trqV2);
                    errList.Add(err);
                    if (err > ext)
                    {
                        ext = err;
                    }
                }
                // Average throws if no selected row has a torque.
                double avg = errList.Average();
                double sum_ERR2 = errList.Select(vv => (vv - avg) * (vv - avg)).Sum();
                // The score is the population standard deviation of the percent errors, not their
                // mean, so a curve with a constant offset error can still score well.
                err = Math.Sqrt(sum_ERR2 / errList.Count);
                // End.
                curves[cKey] = err;

                //local best answer storage.
                if (err < minErr)
                {
                    minErr = err;
                    i = (cKey >> 16);
                    k = (cKey >> 8) & 0xFF;
                    p = (cKey & 0xFF);
                    Console.WriteLine("Min:{0}, {1}, {2}:{3}", i, k, p, err);
                    rst[0] = KA;
                    rst[1] = KB;
                    rst[2] = KC;
                    rst[3] = curADC;
                    rst[4] = cKey;
                }
            }

            //find KD curve intersect point.
            rst[3] = getLoADC(ref DDS, (int)rst[4], (maxTorq / 10));
            //end find ADC.
            rst[5] = nCurve;
            // Any fractional parts left in rst are truncated by the cast.
            return Array.ConvertAll(rst, x => (int)x);
        }

        /// <summary>
        /// Unpacks the three row indices from a getMinErrCurve key. It returns the |adc| of the row
        /// whose |torque| is closest to target, but only among rows within 20% of it; on a tie, the
        /// earlier index in pMap order wins. If no row is that close, it returns a tenth of the ADC
        /// of the largest-torque row. Example: torques 50, 100 and 200 with target 20, where the
        /// 200 row has adc 40000, give 4000.
        /// </summary>
        public static int getLoADC(ref ObservableCollection<Torque> DDS, int selected, double target)
        {
            List<int> pMap = new List<int>() { selected & 0xFF, (selected >> 8) & 0xFF, (selected >> 16) & 0xFF };

            int rstADC = -1;
            double dVal, bestErr = 100000, eTrq = -1, eADC = -1;
            foreach (int i in pMap)
            {
                dVal = Math.Abs((Math.Abs(DDS[i].torq0) - target) / target);
                if (dVal < 0.2)
                {
                    if (dVal < bestErr)
                    {
                        bestErr = dVal;
                        rstADC = Math.Abs(DDS[i].adc);
                    }
                }

                if (eTrq < Math.Abs(DDS[i].torq0))
                {
                    eTrq = Math.Abs(DDS[i].torq0);
                    eADC = Math.Abs(DDS[i].adc);
                }
            }

            if (rstADC < 0)
            {
                rstADC = (int)Math.Round(0.1 * eADC);
            }
            return rstADC;
        }

        /// <summary>
        /// Tries each selected row's own slope K = |1024·adc/(torque·fpDiv)| and scores it by the
        /// worst percent error over all selected rows. It keeps the lowest score, with the earliest
        /// row winning ties. rst[0] holds K; rst[3] holds the row index with bit 15 set to mark
        /// that a row was chosen; rst[1] and rst[2] stay 0.
        /// </summary>
        public static int[] getMinErrLinear(ref ObservableCollection<Torque> DDS, double fpDiv)
        {
            int i, j, K;
            int[] rst = new int[4];

            double V1, V3, v4;
            double minErr = 99999;

            i = 0;
            foreach (Torque d2 in DDS)
            {
                if (!d2.sel) { ++i; continue; }

                double maxPE = 0;
                j = 0;

                if (d2.torq0 == 0)
                {
                    K = 0;
                    maxPE = 100;
                }
                else
                {
                    // Example: adc 2048, torque 10, fpDiv 10 gives 2097152/100 = 20971.52, which
                    // rounds to 20972.
                    K = (int)Math.Round(1024d * d2.adc / (d2.torq0 * fpDiv), 0);
                    K = Math.Abs(K);
                    
                    foreach (Torque d0 in DDS)
                    {
                        if (!d0.sel) { ++j; continue; }
                        V1 = d0.adc;
                        V1 = Math.Abs(V1 * 1024 / K);
                        V3 = Math.Abs((d0.torq0) * fpDiv);
                        // Zero-torque rows add no error here; a zero-torque candidate row is
                        // instead scored 100 above.
                        if (V3 == 0) v4 = 0;
                        else v4 = Math.Abs(100 * (V3 - V1) / V3);
                        if (v4 > maxPE)
                        {
                            maxPE = v4;
                        }
                    }
                }

                if (maxPE < minErr)
                {
                    minErr = maxPE;
                    rst[0] = K;
                    rst[3] = i | 0x8000;
                }
                ++i;
            }
            return rst;
        }
    }
}
