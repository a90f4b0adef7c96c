// Stand-in for the ASCOM platform written for this project. It declares only what
// ASCOM.TMount's Mount uses; the member list of ITelescopeV3 is taken from Mount.cs.
using System;
using System.Collections;

namespace ASCOM.DeviceInterface
{
    /// <summary>
    /// The telescope driver contract: the members Mount implements. Dispose comes from
    /// IDisposable, so a client can hold a driver in a using block.
    /// </summary>
    public interface ITelescopeV3 : IDisposable
    {
        // Common device members
        void SetupDialog();
        ArrayList SupportedActions { get; }
        string Action(string actionName, string actionParameters);
        void CommandBlind(string command, bool raw);
        bool CommandBool(string command, bool raw);
        string CommandString(string command, bool raw);
        bool Connected { get; set; }
        string Description { get; }
        string DriverInfo { get; }
        string DriverVersion { get; }
        short InterfaceVersion { get; }
        string Name { get; }

        // Telescope members
        void AbortSlew();
        AlignmentModes AlignmentMode { get; }
        double Altitude { get; }
        double ApertureArea { get; }
        double ApertureDiameter { get; }
        bool AtHome { get; }
        bool AtPark { get; }
        IAxisRates AxisRates(TelescopeAxes Axis);
        double Azimuth { get; }
        bool CanFindHome { get; }
        bool CanMoveAxis(TelescopeAxes Axis);
        bool CanPark { get; }
        bool CanPulseGuide { get; }
        bool CanSetDeclinationRate { get; }
        bool CanSetGuideRates { get; }
        bool CanSetPark { get; }
        bool CanSetPierSide { get; }
        bool CanSetRightAscensionRate { get; }
        bool CanSetTracking { get; }
        bool CanSlew { get; }
        bool CanSlewAltAz { get; }
        bool CanSlewAltAzAsync { get; }
        bool CanSlewAsync { get; }
        bool CanSync { get; }
        bool CanSyncAltAz { get; }
        bool CanUnpark { get; }
        double Declination { get; }
        double DeclinationRate { get; set; }
        PierSide DestinationSideOfPier(double RightAscension, double Declination);
        bool DoesRefraction { get; set; }
        EquatorialCoordinateType EquatorialSystem { get; }
        void FindHome();
        double FocalLength { get; }
        double GuideRateDeclination { get; set; }
        double GuideRateRightAscension { get; set; }
        bool IsPulseGuiding { get; }
        void MoveAxis(TelescopeAxes Axis, double Rate);
        void Park();
        void PulseGuide(GuideDirections Direction, int Duration);
        double RightAscension { get; }
        double RightAscensionRate { get; set; }
        void SetPark();
        PierSide SideOfPier { get; set; }
        double SiderealTime { get; }
        double SiteElevation { get; set; }
        double SiteLatitude { get; set; }
        double SiteLongitude { get; set; }
        short SlewSettleTime { get; set; }
        void SlewToAltAz(double Azimuth, double Altitude);
        void SlewToAltAzAsync(double Azimuth, double Altitude);
        void SlewToCoordinates(double RightAscension, double Declination);
        void SlewToCoordinatesAsync(double RightAscension, double Declination);
        void SlewToTarget();
        void SlewToTargetAsync();
        bool Slewing { get; }
        void SyncToAltAz(double Azimuth, double Altitude);
        void SyncToCoordinates(double RightAscension, double Declination);
        void SyncToTarget();
        double TargetDeclination { get; set; }
        double TargetRightAscension { get; set; }
        bool Tracking { get; set; }
        DriveRates TrackingRate { get; set; }
        ITrackingRates TrackingRates { get; }
        DateTime UTCDate { get; set; }
        void Unpark();
    }

    /// <summary>Axis numbers as MoveAxis, CanMoveAxis and AxisRates take them.</summary>
    public enum TelescopeAxes
    {
        axisPrimary = 0,
        axisSecondary = 1,
        axisTertiary = 2
    }

    /// <summary>Side of the pier the optical tube is on.</summary>
    public enum PierSide
    {
        pierUnknown = -1,
        pierEast = 0,
        pierWest = 1
    }

    /// <summary>Tracking rates.</summary>
    public enum DriveRates
    {
        driveSidereal = 0,
        driveLunar = 1,
        driveSolar = 2,
        driveKing = 3
    }

    /// <summary>Pulse guide directions.</summary>
    public enum GuideDirections
    {
        guideNorth = 0,
        guideSouth = 1,
        guideEast = 2,
        guideWest = 3
    }

    /// <summary>Mount geometry.</summary>
    public enum AlignmentModes
    {
        algAltAz = 0,
        algPolar = 1,
        algGermanPolar = 2
    }

    /// <summary>Which equinox the equatorial coordinates refer to.</summary>
    public enum EquatorialCoordinateType
    {
        equOther = 0,
        equTopocentric = 1,
        equJ2000 = 2,
        equJ2050 = 3,
        equB1950 = 4
    }

    /// <summary>One range of axis rates in degrees per second.</summary>
    public interface IRate
    {
        double Minimum { get; set; }
        double Maximum { get; set; }
    }

    /// <summary>The rate ranges of one axis; GetEnumerator (from IEnumerable) yields IRate.</summary>
    public interface IAxisRates : IEnumerable
    {
        int Count { get; }
        IRate this[int index] { get; }
    }

    /// <summary>The tracking rates a mount supports; GetEnumerator (from IEnumerable) yields DriveRates.</summary>
    public interface ITrackingRates : IEnumerable
    {
        int Count { get; }
        DriveRates this[int index] { get; }
    }
}
