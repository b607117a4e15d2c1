using System;

namespace TView
{
    /// <summary>
    /// One channel's value of a sample.
    /// </summary>
    public class TViewValue : TViewItem, IFormattable
    {
        private double value;

        public TViewValue(double value)
        {
            this.value = value;
        }

        public double Value
        {
            get { return value; }
        }

        public override string ToString()
        {
            return value.ToString();
        }

        public string ToString(string format, IFormatProvider format_provider)
        {
            return value.ToString(format, format_provider);
        }
    }
}
