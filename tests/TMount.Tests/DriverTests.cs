/*
 * Exercises the ASCOM Mount class the way a client would, from the test process, with each call
 * reaching the running program's Impl and through it the test mount. The constructor selects the
 * network connection and writes the mount's address into the main window, so setting Connected
 * connects with whatever that window holds. Dispose unparks if needed, disconnects while ignoring
 * DriverException, disposes the driver and disconnects the app, so each test starts disconnected.
 * Most tests call Connect first.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.TMount;
using ASCOM.Utilities;
using Xunit;

namespace TMount.Tests
{
    /// <summary>
    /// The ASCOM driver as a client calls it: Mount in the test process, the pipe to the running
    /// TMount, its Impl, and the mount stand-in.
    /// </summary>
    public class DriverTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own driver
        /// object.
        /// </summary>
        private readonly Mount mount_;

        public DriverTests()
        {
            TestApp.Start();
            TestApp.Ui(() =>
            {
                TestApp.Find<RadioButton>(TestApp.Window, "rbNetWork").Checked = true;
                TestApp.Window.textNetWork.Text = TestApp.MountAddress;
            });
            mount_ = new Mount();
        }

        public void Dispose()
        {
            // A DriverException from a driver that is already disconnected or refuses is
            // swallowed, so the cleanup below still runs.
            try
            {
                if (mount_.Connected && mount_.AtPark)
                {
                    mount_.Unpark();
                }
                mount_.Connected = false;
            }
            catch (DriverException)
            {
            }
            mount_.Dispose();
            TestApp.Disconnect();
        }

        private void Connect()
        {
            mount_.Connected = true;
            // Waits until the app itself reports the link, not only the driver property.
            TestApp.WaitConnected();
        }

        /// <summary>
        /// The tolerance is inclusive on the absolute difference: Near(10, 10.01, 0.02) is true and
        /// Near(10, 10.05, 0.02) is false.
        /// </summary>
        private static bool Near(double expected, double actual, double tolerance)
        {
            return Math.Abs(expected - actual) <= tolerance;
        }

        [Fact]
        public void ConnectedConnectsThroughTheRunningProgramAndDisconnects()
        {
            Assert.False(mount_.Connected);
            Connect();
            Assert.True(mount_.Connected);
            // The driver's Connected and Main's static flag are checked separately, and after
            // disconnecting Impl is asked directly.
            TestApp.WaitUntil(() => Main._isConnected);

            mount_.Connected = false;
            Assert.False(mount_.Connected);
            Assert.False(TestApp.Impl.IsConnected());
        }

        [Fact]
        public void ConnectFailuresAreReportedAndLeaveItDisconnected()
        {
            // An empty address is rejected as an invalid value. An address where nothing answers
            // gives NotConnectedException, and the driver stays disconnected, so a position read
            // then throws the same.
            TestApp.Ui(() => TestApp.Window.textNetWork.Text = "");
            Assert.Throws<InvalidValueException>(() => mount_.Connected = true);
            Assert.False(mount_.Connected);

            TestApp.Ui(() => TestApp.Window.textNetWork.Text = "127.0.0.6");
            Assert.Throws<NotConnectedException>(() => mount_.Connected = true);
            Assert.Throws<NotConnectedException>(() => mount_.RightAscension);
        }

        [Fact]
        public void PositionIsReadFromTheMount()
        {
            Connect();
            Assert.InRange(mount_.RightAscension, 0, 24);
            Assert.InRange(mount_.Declination, -90, 90);
            Assert.InRange(mount_.Altitude, -90, 90);
            Assert.InRange(mount_.Azimuth, 0, 360);
            Assert.InRange(mount_.SiderealTime, 0, 24);
            Assert.Contains(mount_.SideOfPier, new[] { PierSide.pierEast, PierSide.pierWest });
            Assert.False(mount_.AtPark);
            Assert.False(mount_.Slewing);
            Assert.Equal(TestApp.Impl.GetStatus().Contains("H"), mount_.AtHome);
        }

        [Fact]
        public void SlewsMoveTheMountToTheTargetAndCanBeAborted()
        {
            Connect();
            // Setting the private target field to NaN through reflection leaves the target unset,
            // and the getter must report that as ValueNotSetException.
            typeof(Impl).GetField("fTargetRightAscension_", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(TestApp.Impl, double.NaN);
            Assert.Throws<ValueNotSetException>(() => mount_.TargetRightAscension);

            // One hour past local sidereal time, wrapped into 0 to 24: a sidereal time of 23.5
            // gives 0.5.
            double ra = (mount_.SiderealTime + 1) % 24;
            mount_.SlewToCoordinates(ra, 30);
            // SlewToCoordinates also stores the target, compared here to 3 decimals.
            Assert.Equal(ra, mount_.TargetRightAscension, 3);
            // Right ascension is matched within 0.01 hours and declination within 0.02 degrees.
            TestApp.WaitUntil(() => Near(ra, mount_.RightAscension, 0.01) && Near(30, mount_.Declination, 0.02));

            mount_.TargetRightAscension = (ra + 2) % 24;
            mount_.TargetDeclination = 10;
            // The async slew returns at once with Slewing true. Aborting must stop it short of the
            // 10 degree target, as the following Assert checks.
            mount_.SlewToTargetAsync();
            Assert.True(mount_.Slewing);
            mount_.AbortSlew();
            TestApp.WaitUntil(() => !mount_.Slewing);
            Assert.False(Near(10, mount_.Declination, 0.02));

            // The synchronous slew reuses the target set above.
            mount_.SlewToTarget();
            TestApp.WaitUntil(() => Near(10, mount_.Declination, 0.02));
            // A right ascension of 25 lies outside 0 to 24 and is rejected.
            Assert.Throws<InvalidValueException>(() => mount_.SlewToCoordinatesAsync(25, 0));
        }

        [Fact]
        public void SyncsSetThePosition()
        {
            Connect();
            double ra = (mount_.SiderealTime + 3) % 24;
            mount_.SyncToCoordinates(ra, -20);
            TestApp.WaitUntil(() => Near(ra, mount_.RightAscension, 0.01) && Near(-20, mount_.Declination, 0.02));

            mount_.TargetRightAscension = (ra + 1) % 24;
            mount_.TargetDeclination = 15;
            // SyncToTarget takes the target values set just before it, and only declination is
            // checked afterwards.
            mount_.SyncToTarget();
            TestApp.WaitUntil(() => Near(15, mount_.Declination, 0.02));
        }

        [Fact]
        public void ParkRefusesMovesUntilUnparkAndFindHomeEndsAtHome()
        {
            Connect();
            // While parked, both a slew and FindHome throw ParkedException. Unpark clears AtPark
            // at once, which the Assert after it checks without waiting.
            mount_.Park();
            TestApp.WaitUntil(() => mount_.AtPark);
            Assert.Throws<ParkedException>(() => mount_.SlewToCoordinatesAsync(1, 1));
            Assert.Throws<ParkedException>(() => mount_.FindHome());

            mount_.Unpark();
            Assert.False(mount_.AtPark);
            mount_.FindHome();
            // Finding home can take time, so the wait is raised to 30 seconds.
            TestApp.WaitUntil(() => mount_.AtHome, 30000);
        }

        [Fact]
        public void MoveAxisMovesWithinAxisRatesAndRefusesTheRest()
        {
            Connect();
            // Single() requires the primary axis to report exactly one rate range, while the
            // tertiary axis reports none.
            IRate rate = mount_.AxisRates(TelescopeAxes.axisPrimary).Cast<IRate>().Single();
            Assert.Empty(mount_.AxisRates(TelescopeAxes.axisTertiary).Cast<IRate>());
            Assert.True(mount_.CanMoveAxis(TelescopeAxes.axisSecondary));
            Assert.False(mount_.CanMoveAxis(TelescopeAxes.axisTertiary));

            double dec = mount_.Declination;
            mount_.MoveAxis(TelescopeAxes.axisSecondary, rate.Maximum);
            TestApp.WaitUntil(() => !Near(dec, mount_.Declination, 0.01));
            // Rate 0 stops the axis. After 1.5 s to settle, declination must hold to 3 decimals
            // over the next 1.5 s.
            mount_.MoveAxis(TelescopeAxes.axisSecondary, 0);
            Thread.Sleep(1500);
            double stopped = mount_.Declination;
            Thread.Sleep(1500);
            Assert.Equal(stopped, mount_.Declination, 3);

            // Twice the reported maximum is outside the range, and the tertiary axis is refused as
            // not implemented.
            Assert.Throws<InvalidValueException>(() => mount_.MoveAxis(TelescopeAxes.axisPrimary, rate.Maximum * 2));
            Assert.Throws<MethodNotImplementedException>(() => mount_.MoveAxis(TelescopeAxes.axisTertiary, rate.Maximum));
        }

        [Fact]
        public void PulseGuideNudgesAtTheGuideRate()
        {
            Connect();
            // The value is 0.8 of the sidereal rate in degrees per second: 0.8 × 15.041084 / 3600
            // ≈ 0.0033425. Setting the RA guide rate must give the same declination guide rate,
            // checked to 6 decimals.
            mount_.GuideRateRightAscension = 0.8 * 15.041084 / 3600;
            Assert.Equal(0.8 * 15.041084 / 3600, mount_.GuideRateDeclination, 6);

            // A 1000 ms pulse has already ended when PulseGuide returns, and a negative duration
            // is rejected.
            mount_.PulseGuide(GuideDirections.guideNorth, 1000);
            Assert.False(mount_.IsPulseGuiding);
            Assert.Throws<InvalidValueException>(() => mount_.PulseGuide(GuideDirections.guideSouth, -1));
        }

        [Fact]
        public void TrackingAndItsRatesExceptKing()
        {
            Connect();
            mount_.Tracking = false;
            Assert.False(mount_.Tracking);
            mount_.Tracking = true;
            Assert.True(mount_.Tracking);

            // Lunar is accepted and read back, but King is rejected. The rate list must hold
            // sidereal, lunar and solar in that order, and the rate is set back to sidereal at the
            // end.
            mount_.TrackingRate = DriveRates.driveLunar;
            Assert.Equal(DriveRates.driveLunar, mount_.TrackingRate);
            Assert.Throws<InvalidValueException>(() => mount_.TrackingRate = DriveRates.driveKing);
            Assert.Equal(new[] { DriveRates.driveSidereal, DriveRates.driveLunar, DriveRates.driveSolar }, mount_.TrackingRates.Cast<DriveRates>().ToArray());
            mount_.TrackingRate = DriveRates.driveSidereal;
        }

        [Fact]
        public void SiteValuesAreCheckedAndTheDateIsUtc()
        {
            Connect();
            mount_.SiteLatitude = -33.5;
            Assert.Equal(-33.5, mount_.SiteLatitude, 3);
            mount_.SiteLongitude = 151.25;
            Assert.Equal(151.25, mount_.SiteLongitude, 3);
            mount_.SiteElevation = 120;
            Assert.Equal(120, mount_.SiteElevation);
            // Latitude beyond ±90, longitude beyond ±180 and elevation above 10000 are each
            // rejected.
            Assert.Throws<InvalidValueException>(() => mount_.SiteLatitude = 91);
            Assert.Throws<InvalidValueException>(() => mount_.SiteLongitude = -181);
            Assert.Throws<InvalidValueException>(() => mount_.SiteElevation = 10001);

            DateTime utc = new DateTime(2026, 3, 1, 4, 5, 6, DateTimeKind.Utc);
            mount_.UTCDate = utc;
            // The read-back date may be up to 1 s before or 5 s after the value set, which allows
            // for rounding and for the mount clock running on.
            Assert.InRange((mount_.UTCDate - utc).TotalSeconds, -1, 5);
        }

        [Fact]
        public void CapabilitiesNamesAndWhatTheMountLacks()
        {
            // Names, versions and CanSlewAltAz answer without a connection, while CanPark throws
            // NotConnectedException until connected.
            Assert.Equal("ASCOM.TMount.Mount", mount_.Name);
            Assert.Equal("6.5", mount_.DriverVersion);
            Assert.Equal(3, mount_.InterfaceVersion);
            Assert.False(mount_.CanSlewAltAz);
            Assert.Throws<NotConnectedException>(() => mount_.CanPark);
            Connect();
            Assert.True(mount_.CanPark && mount_.CanSlewAsync && mount_.CanSync && mount_.CanSetTracking);
            Assert.False(mount_.CanSetRightAscensionRate);

            // Each unsupported member throws its own ASCOM not-implemented exception type.
            Assert.Throws<MethodNotImplementedException>(() => mount_.SlewToAltAz(10, 10));
            Assert.Throws<PropertyNotImplementedException>(() => mount_.ApertureArea);
            Assert.Throws<PropertyNotImplementedException>(() => mount_.DeclinationRate = 1);
            Assert.Throws<ActionNotImplementedException>(() => mount_.Action("x", ""));
        }

        [Fact]
        public void SetupDialogSavesWhatTMountConnectsWith()
        {
            // SetupDialog is posted to the UI thread with BeginInvoke, so the test thread stays
            // free to find and fill the dialog.
            TestApp.Window.BeginInvoke(new Action(() => mount_.SetupDialog()));
            SetupDialogMount dialog = TestApp.WaitForm<SetupDialogMount>();
            TestApp.Ui(() =>
            {
                TestApp.Find<TextBox>(dialog, "textWifi").Text = "127.0.0.7";
                TestApp.Find<ComboBox>(dialog, "comboComPort").Text = "COM9";
            });
            TestApp.Click(dialog, "buttonOK");
            // The save is waited for by polling a new Config until the address appears.
            TestApp.WaitUntil(() => new Config().WifiAddress == "127.0.0.7");
            Assert.Equal("COM9", new Config().ComPort);

            // a settings file held by another save is left as it is
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TMount.xml");
            // The settings file is held with FileShare.None, so Config can neither read nor write
            // it inside this block. Both the read and the MoveRate write must finish without
            // throwing, and once the file is released the address saved above must still be there.
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.Equal("", new Config().WifiAddress);
                new Config().MoveRate = 7;
            }
            Assert.Equal("127.0.0.7", new Config().WifiAddress);
        }

        [Fact]
        public void RegisterAndUnregisterTheDriver()
        {
            // Registration is checked through the ASCOM Profile under the Telescope device type,
            // and unregistering must remove it again.
            Mount.RegisterASCOM(typeof(Mount));
            Assert.True(new Profile { DeviceType = "Telescope" }.IsRegistered("ASCOM.TMount.Mount"));
            Mount.UnregisterASCOM(typeof(Mount));
            Assert.False(new Profile { DeviceType = "Telescope" }.IsRegistered("ASCOM.TMount.Mount"));
        }
    }
}
