/*
 * Holds one row of torque calibration data as bindable properties. Each setter stores the value
 * first and then raises a change notice under the property's own name, so listeners reading the
 * property see the new value. The curve and linear fits in CAL only look at rows whose sel is set,
 * and they read only torq0 and adc.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace prilaRix
{
    public class Torque : NotifyPropertyChanged, INotifyPropertyChanged
    {
        private  bool _sel;
        private float _torq0;
        private float _torq1;
        private int _adc;
        private float _torq2;
        private float _err;
        private float _nuerr;
        private bool _chk;

       /// <summary>
       /// CAL's fits skip a row when this is false, so toggling it changes which points take part
       /// in curve and linear fitting.
       /// </summary>
       public bool sel
        {
            get { return _sel; }
            set { _sel = value; OnPropertyChanged("sel"); }
        }

        public bool chk
        {
            get { return _chk; }
            set { _chk = value; OnPropertyChanged("chk"); }
        }
        public float torq0
        {
            get { return _torq0; }
            set { _torq0 = value; OnPropertyChanged("torq0"); }
        }

        public float torq1
        {
            get { return _torq1; }
            set { _torq1 = value; OnPropertyChanged("torq1"); }
        }

        public int adc
        {
            get { return _adc; }
            set { _adc = value; OnPropertyChanged("adc"); }
        }

        public float torq2
        {
            get { return _torq2; }
            set { _torq2 = value; OnPropertyChanged("torq2"); }
        }

        public float err
        {
            get { return _err; }
            set { _err = value; OnPropertyChanged("err"); }
        }

        public float nuerr
        {
            get { return _nuerr; }
            set { _nuerr = value; OnPropertyChanged("nuerr"); }
        }

    }
}
