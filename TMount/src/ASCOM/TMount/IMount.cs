/*
 * Declares the operations a tracking mount offers: connection, park and home state, position
 * readouts, slews and syncs, axis motion and guiding. Settable values are exposed as Get/Set
 * method pairs rather than properties. Codes such as side of pier and tracking rate are plain
 * integers whose meaning is left to the implementation.
 */
using System;

namespace ASCOM.TMount
{
    /// <summary>
    /// Tracking Mount Api contract
    /// </summary>
    public interface IMount
    {
        #region IMount Members

        bool IsConnected();
        bool Connect(bool value, bool bThrow);
        bool AtPark();
        bool IsPark();
        bool AtHome();
        bool Slewing();
        bool IsPulseGuiding();
        int SideOfPier();

        double Altitude();
        double Azimuth();
        double Declination();
        double SiderealTime();
        double RightAscension();
        void Park();
        void Unpark();
        void StopMove();
        void GoHome();
        void FindHome();
        void MoveAxis(int Axis, double Rate);
        /// <summary>
        /// Direction arrives as a string and Duration as an int, and the contract fixes neither a
        /// unit nor a set of accepted directions.
        /// </summary>
        void PulseGuide(string strDirection, int Duration);

        void SlewToCoordinates(double RightAscension, double Declination);
        void SlewToCoordinatesAsync(double RightAscension, double Declination);
        void SyncToCoordinates(double RightAscension, double Declination);
        void SyncToTarget();
        void SlewToTarget();
        void SlewToTargetAsync();

        double GetDeclinationRate();
        void SetDeclinationRate(double value);

        double GetGuideRateDeclination();
        void SetGuideRateDeclination(double value);

        double GetGuideRateRightAscension();
        void SetGuideRateRightAscension(double value);

        double GetRightAscensionRate();
        void SetRightAscensionRate(double value);

        double GetSiteElevation();
        void SetSiteElevation(double value);

        double GetSiteLatitude();
        void SetSiteLatitude(double value);

        double GetSiteLongitude();
        void SetSiteLongitude(double value);

        double GetTargetDeclination();
        void SetTargetDeclination(double value);

        double GetTargetRightAscension();
        void SetTargetRightAscension(double value);

        /// <summary>
        /// Tracking rate is an int code rather than a typed enum, so callers and implementers must
        /// agree on its numbering.
        /// </summary>
        int GetTrackingRate();
        void SetTrackingRate(int value);

        DateTime GetUTCDate();
        void SetUTCDate(DateTime value);

        bool GetTracking();
        void SetTracking(bool value);

        string GetStatus();
        #endregion
    }
}
