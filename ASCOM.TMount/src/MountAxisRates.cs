using System.Collections;
using ASCOM.DeviceInterface;

namespace ASCOM.TMount
{
    /// <summary>
    /// One range of axis rates in degrees per second, as AxisRates reports it.
    /// </summary>
    public class MountRate : IRate
    {
        public MountRate(double minimum, double maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public double Minimum { get; set; }

        public double Maximum { get; set; }
    }

    /// <summary>
    /// The rates MoveAxis accepts on one axis. The primary and secondary axes have one range,
    /// from 0 up to the fastest move rate the mount takes (":RV0008.00#", 8 × 15.041084
    /// arc-seconds per second, about 0.0334 degrees per second). The tertiary axis has no range.
    /// </summary>
    public class MountAxisRates : IAxisRates
    {
        /// <summary>
        /// Fastest rate in degrees per second. Impl.MoveAxis turns degrees per second into the
        /// mount's value with d * 3600 / 15.041084, so this rate sends 8.
        /// </summary>
        public const double MaxRate = 8 * 15.041084 / 3600.0;

        private readonly IRate[] rates_;

        public MountAxisRates(TelescopeAxes axis)
        {
            switch (axis)
            {
                case TelescopeAxes.axisPrimary:
                case TelescopeAxes.axisSecondary:
                    rates_ = new IRate[] { new MountRate(0.0, MaxRate) };
                    break;
                default:
                    rates_ = new IRate[0];
                    break;
            }
        }

        public int Count
        {
            get { return rates_.Length; }
        }

        /// <summary>
        /// Ranges are numbered from 1, as ASCOM collections are; index 0 or past Count throws
        /// InvalidValueException.
        /// </summary>
        public IRate this[int index]
        {
            get
            {
                if (index < 1 || index > rates_.Length)
                {
                    throw new InvalidValueException("AxisRates index " + index + " is outside 1.." + rates_.Length);
                }
                return rates_[index - 1];
            }
        }

        public IEnumerator GetEnumerator()
        {
            return rates_.GetEnumerator();
        }
    }

    /// <summary>
    /// The tracking rates TrackingRate accepts: sidereal, lunar and solar.
    /// </summary>
    public class MountTrackingRates : ITrackingRates
    {
        private readonly DriveRates[] rates_ = { DriveRates.driveSidereal, DriveRates.driveLunar, DriveRates.driveSolar };

        public int Count
        {
            get { return rates_.Length; }
        }

        /// <summary>
        /// Rates are numbered from 1, as ASCOM collections are; index 0 or past Count throws
        /// InvalidValueException.
        /// </summary>
        public DriveRates this[int index]
        {
            get
            {
                if (index < 1 || index > rates_.Length)
                {
                    throw new InvalidValueException("TrackingRates index " + index + " is outside 1.." + rates_.Length);
                }
                return rates_[index - 1];
            }
        }

        public IEnumerator GetEnumerator()
        {
            return rates_.GetEnumerator();
        }
    }
}
