/*
 * Smooths a stream of torque readings and detects peaks, all in static state. trackTroq averages
 * each block of avgCNT readings into the display value track, blending small changes 9:1 so the
 * panel does not flicker. In non-TRACK modes it checks every raw reading for a new peak. PEAK mode
 * records rising averages so it can time the climb from 80% to the peak. fPEAK mode latches the
 * first peak once torque drops below a set fraction of it. restart has to run before each
 * measurement, because it clears the window, the peak and the history.
 */
using System;
using System.Collections.Generic;

namespace prilaRix
{
    public class tTORQ
    {
        public static float peak = 0f;
        public static float fPeakP = 1;
        public static UInt32 peakSQ = 0;
        public static UInt32 fPeakSQ = 0;
        public static float firstPeak = 0;
        private static float fPeakDownTHR = 0; // fPeakP * First Peak = variance(if downward)
        /// <summary>
        /// Raw readings at or below this magnitude are ignored for peak capture.
        /// </summary>
        public static float peakActive = 50f;
        public static bool peakSensitivity = true;
        public static dalveLix.SMODE currMode = dalveLix.SMODE.TRACK;

        public static double avgSUM = 0;
        public static int avgCNT = 100;

        public static int avgIDX = 0;
        public static double dispAvg = 0;
        public static double avgThr = 0;
        public static bool captured = false;

        public static double track = 0;
        private int ruSQ = 0;

        /// <summary>
        /// Rising block averages in PEAK mode, searched to time the climb from 80% to the peak.
        /// </summary>
        public static List<fPPivot> p80 = new List<fPPivot>();
        public static double p80ETime = 0;
        public static double prevAvg = 0; //record prev AVG for getting local best.
        public static UInt32 p80SQ = 0;

        private static bool newPeak = false;

        private float ruLO;
        private float ruHI;
        private fPPivot[] xpt = new fPPivot[16];
        private int indexPVT = -1;
        private int prcsPVT = 1;
        private int trend = 1;
        private float maxSlope = 0;

        public static void setAverageCount(int count)
        {
            avgCNT = count;
        }

        /// <summary>
        /// The p80 history is cleared only when the new mode is PEAK.
        /// </summary>
        public static void restart(dalveLix.SMODE mode, float peakDown, bool peakSen,  float peakStart, float lowTHR)
        {
            currMode = mode;
            peak = 0;
            peakSQ = fPeakSQ = 0;
            fPeakDownTHR = firstPeak = 0;
            fPeakP = peakDown;
            peakSensitivity = peakSen;
            captured = false;
            track = 0;
            peakActive = peakStart;

            dispAvg = 0;
            avgIDX = 0;
            avgSUM = 0;

            avgThr = lowTHR / 10f;
            newPeak = false;

            if (mode == dalveLix.SMODE.PEAK)
            {
                prevAvg = 0;
                p80.Clear();
                p80ETime = 0;
                p80SQ = 0;
            }
        }

        public void reset()
        {
            maxSlope = 0f;
            peakSQ = 0;
            peak = 0;
            trend = 1;
            prcsPVT = 1;
            indexPVT = 0;
            captured = false;
            newPeak = false;
        }

        //return 0: ignore
        // 1: updating, 2: capture
        public static int trackTroq(UInt32 seqno, float torque, out double value, out double pValue, out double p80Time)
        {
            int exit = 0;
            value = 0;
            pValue = 0;
            p80Time = 0;

            // Keeps two extra decimals beyond the display precision.
            torque = (float)Math.Round(torque, CAL.fixP + 2);
            ++avgIDX;
            avgSUM += torque;

            // Each block of avgCNT readings yields one average; avgIDX and avgSUM are cleared
            // afterwards.
            if (avgIDX >= avgCNT)
            {
                //calculate the average data of readings.
                double avgV = avgSUM / avgIDX;

                // Peak detect should always on even latch mode.
                // because peak changing move will impact track on average.
                // so always calc p80 time in here.
                // peak wave form processing. find the local best value for torque change.
                if( currMode == dalveLix.SMODE.PEAK)
                {
                    //find trend
                    if (avgV > prevAvg)
                    {
                        fPPivot fp = new fPPivot();
                        fp.seqno = seqno;
                        fp.torque = (float)avgV;

                        p80.Add(fp);
                    }
                    else
                    {
                        if (newPeak)
                        {
                            // A peak counts as finished only once averages stop rising more than
                            // 500 sequence counts after it; it is then reported with exit 2.
                            if (seqno - peakSQ > 500)
                            {
                                pValue = peak;
                                newPeak = false;
                                exit = 2;
                            }
                        }
                    }
                    prevAvg = avgV;
                }
              
                //end sum and cal.
                double dvD = Math.Abs(dispAvg - avgV);

                //avoid same value on digital panel.
                if (Math.Abs(dvD) > CAL.granularity)
                {
                    track = avgV;
                }
                else
                {
                    // Small changes move the display a tenth of the way toward the new average, so
                    // it settles gradually instead of jumping.
                    track = (track * 9 + avgV) / 10;
                }
                //end update.

                //copy and return reading + trend.
                dispAvg = track;
                // Once a peak is captured, completed windows no longer report an update.
                if (captured == false){
                    exit = 1;
                }

                //clean up
                avgIDX = 0;
                avgSUM = 0;

            }//end if. over limit

            //peak is for Track or Peak model.
            if (currMode != dalveLix.SMODE.TRACK)
            {
                //Capture peak should not wait over avgCnt reach. 
                //Because peak need to clear to 0 when torqued=0.

                if (Math.Abs(torque) > peakActive)
                {
                    //capture peak value.
                    if (Math.Abs(torque) > Math.Abs(peak))
                    {
                        // The comparison is on magnitudes, so peaks in either direction are
                        // caught, but the stored value keeps its sign.
                        peak = torque;
                        peakSQ = seqno;

                        if (currMode == dalveLix.SMODE.PEAK)
                        {
                            captured = true;
                            exit = 1;
                            pValue = peak;
                            newPeak = true;

                            if(p80SQ != peakSQ)
                            {
                                // The scan runs backward and overwrites the time, so the last
                                // match, which is the earliest qualifying pivot, wins. Example:
                                // peak 100 at seq 1000 with pivots (800,85) and (900,95) gives
                                // 200.
                                for(int i = p80.Count - 1; i >=0 ; i--)
                                {
                                    if( (peakSQ > p80[i].seqno) &&  (p80[i].torque / peak >= 0.8f) )
                                    {
                                        p80ETime = peakSQ - p80[i].seqno;
                                    }
                                }

                                p80SQ = peakSQ;
                                p80Time = p80ETime;
                            }
                        }
                        else if (peakSensitivity && (firstPeak == 0))
                        {
                            // The drop threshold follows each higher peak until the first peak is
                            // latched. Example: fPeakP 0.9 and peak 50 give 45.
                            fPeakDownTHR = Math.Abs(torque * fPeakP);
                        }
                    }

                    if (currMode == dalveLix.SMODE.fPEAK)
                    {
                        if (peakSensitivity)
                        {
                            if (firstPeak == 0)
                            {
                                //capture the sudden decrease value.
                                //make a threshold to decide the peak is end.
                                if (Math.Abs(torque) < fPeakDownTHR)
                                {
                                    // This can only fire while the reading is still above
                                    // peakActive, because it sits inside that check.
                                    firstPeak = peak;
                                    fPeakSQ = peakSQ;
                                    captured = true;
                                    exit = 2;
                                    pValue = firstPeak;
                                }

                            }
                        }
                    }
                }
            }

            //after adding detect, the peak and trend is independent.

            value = track;
            return exit;
        }
    }
}
