/*
 * Holds the common-mode voltage in a lazily created single instance, whose Volt property accepts
 * values from 0 up to, but not including, 2.5.
 */
using System;

namespace Admx1001.Source
{
    public class CommonMode
    {
        public static double volt;

        private static CommonMode instance = null;

        private CommonMode()
        {
            volt = 0;
        }

        public static CommonMode Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new CommonMode();
                }
                return instance;
            }
        }

        public double Volt
        {
            get
            {
                return volt;
            }
            set
            {
                // The negated range test also rejects NaN; 2.5 itself throws, while 2.49 is
                // stored.
                if (!(value >= Constants.MinimumCommonModeVolt && value < Constants.MaximumCommonModeVolt))
                {
                    throw new ArgumentException(String.Format("Voltage {0} is out of range", value));
                }
                volt = value;
            }
        }
    }
}
