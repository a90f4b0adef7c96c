/*
 * Exposes a telescope to ASCOM clients through COM and forwards almost every call over a named
 * pipe to a server that implements the IMount contract. ConnectPipe creates or replaces the single
 * pipe client held in pipe_, calling GUtil.StartExe for TMount.exe when no connection exists; the
 * Connected setter then asks the server to link to the mount. Most members run CheckConnected,
 * motion commands also run CheckNotParked, and then TCall blocks on the pipe task under a timeout
 * and turns failures into ASCOM exceptions through HandleException. Capability flags, axis rates
 * and tracking rates are answered locally.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;

namespace ASCOM.TMount
{
    /// <summary>
    /// ASCOM Telescope Driver for TMount.
    /// </summary>
	[ComVisible(true)]
	[Guid("21ddd22d-fd06-4a16-ad0d-ed349ee37716")]
	[ClassInterface(ClassInterfaceType.None)]
	public class Mount : ITelescopeV3
    {
        /// <summary>
        /// ASCOM DeviceID (COM ProgID) for this driver.
        /// The DeviceID is used by ASCOM applications to load the driver at runtime.
        /// </summary>
        private const string driverId_ = "ASCOM.TMount.Mount";

        /// <summary>
        /// Driver description that displays in the ASCOM Chooser.
        /// </summary>
        private const string driverDesc_ = "ASCOM TMount";
		/// <summary>
		/// Built once in the constructor and returned by TrackingRates without a pipe call or a
		/// connection check.
		/// </summary>
		private MountTrackingRates trackingRates_;
		/// <summary>
		/// Indexed 0, 1, 2 for the primary, secondary and tertiary axes. AxisRates relies on this
		/// order, and MoveAxis checks rates against these local objects rather than asking the
		/// server.
		/// </summary>
		private readonly MountAxisRates[] axisRates_;
		/// <summary>
		/// Created in the constructor and disposed in Dispose.
		/// </summary>
		private Util util_;
        /// <summary>
        /// The one client to the server, or null whenever no client is open. ConnectPipe replaces
        /// it and ClosePipe disposes and clears it. Each forwarded call reads the field when its
        /// lambda runs.
        /// </summary>
        private PipeMethodCalls.PipeClient<IMount> pipe_ = null;


        /// <summary>
        /// Initializes a new instance of the <see cref="Mount"/> class.
        /// Must be public for COM registration.
        /// </summary>
		public Mount()
		{

			util_ = new Util();
			axisRates_ = new[] { new MountAxisRates(TelescopeAxes.axisPrimary), new MountAxisRates(TelescopeAxes.axisSecondary), new MountAxisRates(TelescopeAxes.axisTertiary) };
			trackingRates_ = new MountTrackingRates();
        }

        /// <summary>
        /// Disposes and forgets the current client. When pipe_ is already null it does nothing, so
        /// Connected and ConnectPipe can call it in any state.
        /// </summary>
        private void ClosePipe()
        {
            if(pipe_ != null)
            {
                pipe_.Dispose();
                pipe_ = null;
            }
        }

        /// <summary>
        /// Returns with pipe_ holding a connected client, or throws NotConnectedException. A client
        /// that exists but has dropped is disposed first, so a lost connection always gets a new
        /// client rather than a retry on the old one.
        /// </summary>
        private void ConnectPipe()
        {
            if (pipe_ != null)
            {
                if (pipe_.State != PipeMethodCalls.PipeState.Connected)
                {
                    ClosePipe();
                }
            }

            // fresh stays null when an already connected client is reused. This keeps the close
            // continuation below from being attached twice to the same client.
            PipeMethodCalls.PipeClient<IMount> fresh = null;
            if (pipe_ == null)
            {
                // Messages are serialized as JSON. The pipe name must match the one the server
                // listens on.
                pipe_ = fresh = new PipeMethodCalls.PipeClient<IMount>(new PipeMethodCalls.NetJson.NetJsonPipeSerializer(), "{3D85989C-76E2-4EF9-AF8B-F241D894A8A2}");
            }

            try
            {
				if (pipe_.State != PipeMethodCalls.PipeState.Connected)
				{
					// Runs before every connect attempt on a client that is not connected, so any
					// member that reaches ConnectPipe may cause this call.
					GUtil.StartExe("{6F715323-302A-4246-B42F-45A705EC5FC5}", "TMount.exe");
					// Waits at most 2000 ms. A timeout or any other connect failure throws here
					// and is swallowed by the catch, so the state check below decides the outcome.
					pipe_.ConnectAsync(new CancellationTokenSource(2000).Token).Wait();
				}
			}
            catch
            {
                // the connection state is checked below
            }

            // On failure the unconnected client is disposed, so the next call starts with a new
            // one.
            if (pipe_.State != PipeMethodCalls.PipeState.Connected)
            {
                this.ClosePipe();
                throw new NotConnectedException("Failed to connect pipe");
            }
            else if (fresh != null)
            {
                // Once, for the client this call connected: a continuation disposes that client
                // when the server closes its end. It leaves pipe_ alone, so calls in flight never
                // find it null; the next ConnectPipe replaces a client that is no longer connected.
                fresh.WaitForRemotePipeCloseAsync().ContinueWith(_ => fresh.Dispose());
            }

        }

        /// <summary>
        /// Maps an exception from a pipe call to an ASCOM exception and throws it. For cases it
        /// does not match it returns normally, and TCall then rethrows the original exception
        /// unchanged. Server errors arrive as message text of the form "Type: text", which is split
        /// at the first ": ".
        /// </summary>
        private static void HandleException(Exception ex)
        {
            if (ex is ArgumentException)
            {
                var i = ex.Message.IndexOf(": ");
                if (i > 0)
                {
                    // Example: for "ParkedException: mount is parked", i is 15, so the prefix is
                    // ParkedException and the new ParkedException gets "mount is parked". A
                    // message with no ": ", or one where it comes first (i is 0), falls through to
                    // InvalidValueException with the full text.
                    if (ex.Message.Substring(0, i) == "ValueNotSetException")
                        throw new ValueNotSetException(ex.Message.Substring(i + 2));
                    if (ex.Message.Substring(0, i) == "ParkedException")
                        throw new ParkedException(ex.Message.Substring(i + 2));
                }
                throw new InvalidValueException(ex.Message);
            }
            // The unqualified InvalidOperationException resolves to the ASCOM type of that name,
            // because the enclosing ASCOM namespace is searched before the using directives. The
            // .NET exception is therefore converted, keeping its message.
            if (ex is System.InvalidOperationException)
            {
                throw new InvalidOperationException(ex.Message);
            }
            // A bare cancellation and a wrapped TaskCanceledException (below) are both reported as
            // DriverException "Pipe timeout".
            if (ex is OperationCanceledException)
            {
                throw new DriverException("Pipe timeout");
            }
            // Wait and Result wrap task failures in AggregateException, so only its first inner
            // exception is examined.
            if (ex is AggregateException)
            {
                ex = ex.InnerException;
                if (ex is TaskCanceledException)
                {
                    throw new DriverException("Pipe timeout");
                }
                if (!string.IsNullOrEmpty(ex.Message))
                {
                    int i = ex.Message.IndexOf(": ");
                    if (i > 0)
                    {
                        switch (ex.Message.Substring(0, i))
                        {
                            // Goes back through the ArgumentException branch above. So
                            // "System.ArgumentException: ValueNotSetException: x" ends as
                            // ValueNotSetException("x"), and any other text ends as
                            // InvalidValueException.
                            case "System.ArgumentException":
                                HandleException(new ArgumentException(ex.Message.Substring(i + 2)));
                                break;
                            case "System.InvalidOperationException":
                                throw new InvalidOperationException(ex.Message.Substring(i + 2));
                            // Any other prefixed message becomes DriverException with the whole
                            // text, prefix included. Inner messages that are empty or lack ": "
                            // fall out of this method, and TCall rethrows the original
                            // AggregateException.
                            default:
                                throw new DriverException(ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs one pipe call synchronously. f receives a token that cancels after timeout
        /// milliseconds (2000 by default), and the calling thread blocks on the task. Every failure
        /// goes through HandleException; if that does not throw, the bare throw rethrows the
        /// original exception with its stack.
        /// </summary>
        private void TCall(Func<CancellationToken, Task> f, int timeout = 2000)
        {
            try
            {
                f.Invoke(new CancellationTokenSource(timeout).Token).Wait();
            }
            catch (Exception ex)
            {
                HandleException(ex);
                throw;
            }
        }

        /// <summary>
        /// Same as the void overload, but returns the task's value. Result blocks and wraps
        /// failures in AggregateException just as Wait does.
        /// </summary>
        private TResult TCall<TResult>(Func<CancellationToken, Task<TResult>> f, int timeout = 2000)
        {
            try
            {
                return f.Invoke(new CancellationTokenSource(timeout).Token).Result;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                throw;
            }
        }

        #region ITelescopeV3 Implementation

		/// <summary>
		/// Displays the Setup Dialog form.
		/// THIS IS THE ONLY PLACE WHERE SHOWING USER INTERFACE IS ALLOWED!
		/// </summary>
		public void SetupDialog()
        {
            // The form is disposed when the modal dialog closes. TopMost keeps it above other
            // windows while it is shown.
            using (var form = new SetupDialogMount())
            {
                form.BringToFront();
                form.TopMost = true;
                form.ShowDialog();
            }
        }


		public ArrayList SupportedActions
        {
            // Returns a new empty list on each read, which matches Action throwing for every name.
            get { return new ArrayList(); }
        }

        public string Action(string actionName, string actionParameters)
        {
            throw new ActionNotImplementedException("Action " + actionName + " is not implemented by this driver");
        }

        public void CommandBlind(string command, bool raw)
        {
            throw new MethodNotImplementedException("CommandBlind");
        }

        public bool CommandBool(string command, bool raw)
        {
            throw new MethodNotImplementedException("CommandBool");
        }

        public string CommandString(string command, bool raw)
        {
            throw new MethodNotImplementedException("CommandString");
        }

        public void Dispose()
        {
            // Clean up the util object
            util_.Dispose();
			// The pipe client is closed too; the server process and its mount link stay up.
			util_ = null;
			ClosePipe();
        }


        public bool Connected
        {
            get
            {
                // Reports false without touching the pipe when no client is open or the client has
                // dropped. Unlike the private IsConnected, this getter never calls ConnectPipe.
                // Only with a live pipe does it ask the server whether the mount itself is
                // connected, and a timeout in that call throws rather than returning false.
                return this.pipe_ != null && this.pipe_.State == PipeMethodCalls.PipeState.Connected &&
                    this.TCall(t => this.pipe_.InvokeAsync<IMount, bool>(im => im.IsConnected(), t));
            }
            set
            {
                // Runs for both true and false, so even a disconnect request first makes sure a
                // pipe exists.
                this.ConnectPipe();
                if (value)
                {
                    try
                    {
                        // A false reply from the server becomes NotConnectedException, which the
                        // catch below also handles.
                        if (!this.TCall(t => this.pipe_.InvokeAsync<IMount, bool>(im => im.Connect(value, true), t)))
                        {
                            throw new NotConnectedException("Connect failed");
                        }
                    }
                    catch
                    {
                        // Any failure to connect, including a pipe timeout, drops the client
                        // before rethrowing, so Connected then reads false.
                        this.ClosePipe();
                        throw;
                    }
                }
                else
                {
                    try
                    {
                        this.TCall(t => this.pipe_.InvokeAsync<IMount, bool>(im => im.Connect(value, true), t));
                    }
                    finally
                    {
                        // The client is closed whether or not the server call succeeded. An error
                        // from that call still propagates after the close.
                        this.ClosePipe();
                    }
                }
            }
        }


        public string Description
        {
            get
            {
                return driverDesc_;
            }
        }

        public string DriverInfo
        {
            get
            {
                // Fixed version text, not read from the assembly as DriverVersion is.
                return String.Format("{0} {1}", driverDesc_, "6.5.33081.20261102");
            }
        }

        public string DriverVersion
        {
            get
            {
                Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
            }
        }

        public short InterfaceVersion
        {
            // set by the driver wizard
            get
            {
                // Parses "3" to 3, the ITelescopeV3 interface version.
                return Convert.ToInt16("3");
            }
        }

        public string Name
        {
            get
            {
                return driverId_;
            }
        }

        /// <summary>
        /// Immediately stop any Slew in progress.
        /// </summary>
        public void AbortSlew()
        {
            this.CheckConnected("AbortSlew");
            // The guard pair costs several server calls. CheckConnected asks IsConnected, and
            // CheckNotParked reads AtPark, which repeats CheckConnected before asking AtPark.
            // StopMove is therefore the fourth server call, and every guarded motion command
            // follows the same pattern.
            this.CheckNotParked("AbortSlew");
            TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.StopMove(), t));
        }

		public AlignmentModes AlignmentMode
		{
			get
			{
				throw new PropertyNotImplementedException("AlignmentMode", false);
			}

		}

		public double Altitude
		{
			get
			{
				this.CheckConnected("Altitude");
                return TCall(t => this.pipe_.InvokeAsync<IMount, double>(im => im.Altitude(), t));
			}
		}

		public double ApertureArea
		{
			get
			{
				throw new PropertyNotImplementedException("ApertureArea", false);
			}
		}

		public double ApertureDiameter
		{
			get
			{
				throw new PropertyNotImplementedException("ApertureDiameter", false);
			}
		}

		public bool AtHome
		{
			get
			{
				this.CheckConnected("AtHome");
                return TCall(t => this.pipe_.InvokeAsync<IMount, bool>(im => im.AtHome(), t));
            }
        }

		public bool AtPark
		{
			get
			{
				this.CheckConnected("AtPark");
                return TCall(t => this.pipe_.InvokeAsync<IMount, bool>(im => im.AtPark(), t));
            }
        }

		/// <summary>
		/// Makes no connection check and no server call. Any axis other than primary or secondary,
		/// including an out-of-range value, gets the tertiary rates at index 2.
		/// </summary>
		public IAxisRates AxisRates(TelescopeAxes Axis)
        {
            if (Axis == TelescopeAxes.axisPrimary)
			{
				return axisRates_[0];
			}
			if (TelescopeAxes.axisSecondary == Axis)
			{
				return axisRates_[1];
			}
			return axisRates_[2];
		}

        public double Azimuth
        {
			get
			{
				this.CheckConnected("Azimuth");
                return TCall(t => this.pipe_.InvokeAsync<IMount, double>(im => im.Azimuth(), t));
            }
        }

        public bool CanFindHome
        {
            get
            {
                this.CheckConnected("CanFindHome");
                // The capability answers that check the connection throw NotConnectedException
                // while disconnected. Those that return false without a check answer in any state.
                return true;
            }
        }

		/// <summary>
		/// CanMoveAxis() returns not only that TMount can move, but that has rates.
		/// The user is expected to call AxisRates before using MoveAxis.
		/// We don't actually test rates here, however, that is done in MoveAxis
		/// so that we can return a meaningful error message.
		/// </summary>
		public bool CanMoveAxis(TelescopeAxes Axis)
		{
			// Tertiary is answered false without a connection check. An undefined axis value
			// reaches the InvalidValueException below.
			switch (Axis)
			{
				case TelescopeAxes.axisPrimary:
					this.CheckConnected("CanMoveAxis");
					return true;
				case TelescopeAxes.axisSecondary:
					this.CheckConnected("CanMoveAxis");
					return true;
				case TelescopeAxes.axisTertiary:
					return false;
			}
			throw new InvalidValueException("CanMoveAxis");
		}

        public bool CanPark
        {
            get
            {
                this.CheckConnected("CanPark");
                return true;
            }
        }

        public bool CanPulseGuide
        {
            get
            {
                this.CheckConnected("CanPulseGuide");
                return true;
            }
        }

        public bool CanSetDeclinationRate
        {
            get
            {
                this.CheckConnected("CanSetDeclinationRate");
                return false; // not supported by TMount
            }
        }

        public bool CanSetGuideRates
        {
            get
            {
                this.CheckConnected("CanSetGuideRates");
                return true;
            }
        }

        public bool CanSetPark
        {
            get
            {
                this.CheckConnected("CanSetPark");
                return true;
            }
        }

        public bool CanSetPierSide
        {
            get
            {
                return false; // the driver can never set the pier side
            }
        }

        public bool CanSetRightAscensionRate
        {
            get
            {
                this.CheckConnected("CanSetRightAscensionRate");
                return false; // not supported by TMount
            }
        }

        public bool CanSetTracking
        {
            get
            {
                this.CheckConnected("CanSetTracking");
                return true;
            }
        }

        public bool CanSlew
        {
            get
            {
                this.CheckConnected("CanSlew");
                return true;
            }
        }

        public bool CanSlewAltAz
        {
            get
            {
                return false; // not supported by TMount
            }
        }

        public bool CanSlewAltAzAsync
        {
            get
            {
                return false;
            }
        }

        public bool CanSlewAsync
        {
            get
            {
                this.CheckConnected("CanSlewAsync");
                return true;
            }
        }

        public bool CanSync
        {
            get
            {
                this.CheckConnected("CanSync");
                return true;
            }
        }

        public bool CanSyncAltAz
        {
            get
            {
                return false; // not supported by TMount
            }
        }

        public bool CanUnpark
        {
            get
            {
                this.CheckConnected("CanUnpark");
                return true;
            }
        }

        public double Declination
        {
			get
			{
				this.CheckConnected("Declination");
                return TCall(t => this.pipe_.InvokeAsync<IMount, double>(im => im.Declination(), t));
            }
        }

        public double DeclinationRate
        {
            get
            {
                this.CheckConnected("DeclinationRate");
                return TCall(t => this.pipe_.InvokeAsync<IMount, double>(im => im.GetDeclinationRate(), t));
            }
            set
            {
                // The connection is checked first, so a disconnected client gets
                // NotConnectedException rather than PropertyNotImplementedException. The
                // RightAscensionRate setter works the same way.
                this.CheckConnected("DeclinationRate");
                throw new PropertyNotImplementedException("DeclinationRate", true); // not supported by TMount
            }
        }


		public PierSide DestinationSideOfPier(double RightAscension, double Declination)
		{
			throw new PropertyNotImplementedException("DestinationSideOfPier", false);
		}

		public bool DoesRefraction
		{
			get
			{
				throw new PropertyNotImplementedException("DoesRefraction", false);
			}
			set
			{
				throw new PropertyNotImplementedException("DoesRefraction", true);
			}
		}

        public EquatorialCoordinateType EquatorialSystem
        {
            get
            {
                // A constant, answered without a connection.
                return EquatorialCoordinateType.equTopocentric;
            }
        }

        public void FindHome()
        {
            this.CheckConnected("FindHome");
            this.CheckNotParked("FindHome");
            TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.FindHome(), t));
        }

		public double FocalLength
		{
			get
			{
				throw new PropertyNotImplementedException("FocalLength", false);
			}
		}

		public double GuideRateDeclination
		{
			get
			{
				this.CheckConnected("GuideRateDeclination");
                return TCall(t => this.pipe_.InvokeAsync<IMount, double>(im => im.GetGuideRateDeclination(), t));
            }
			set
			{
				this.CheckConnected("GuideRateDeclination");
                // The value is sent as given, and any range check is left to the server. An
                // ArgumentException the server reports reaches the client as
                // InvalidValueException, or as ValueNotSetException or ParkedException when its
                // text carries that prefix.
                TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.SetGuideRateDeclination(value), t));
            }
        }

        public double GuideRateRightAscension
        {
            get
            {
                this.CheckConnected("GuideRateRightAscension");
                return TCall(t => this.pipe_.InvokeAsync<IMount, double>(im => im.GetGuideRateRightAscension(), t));
            }
            set
            {
                this.CheckConnected("GuideRateRightAscension");
                TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.SetGuideRateRightAscension(value), t));
            }
        }

        public bool IsPulseGuiding
        {
            get
            {
                this.CheckConnected("IsPulseGuiding");
                return TCall(t => this.pipe_.InvokeAsync<IMount, bool>(im => im.IsPulseGuiding(), t));
            }
        }

        public void MoveAxis(TelescopeAxes Axis, double Rate)
        {
            this.CheckConnected("MoveAxis");
            // Axis values outside the three defined axes are rejected here with a MoveAxis
            // message.
            if (Axis < TelescopeAxes.axisPrimary || Axis > TelescopeAxes.axisTertiary)
            {
                throw new InvalidValueException("MoveAxis: invalid axis");
            }
			// Tertiary passes the range check above but fails here, because CanMoveAxis returns
			// false for it.
			if (!CanMoveAxis(Axis))
			{
				throw new MethodNotImplementedException("MoveAxis");
			}

            // A rate is valid when it is 0 or its absolute value falls inside any one range of
            // that axis. For example, with a range of 0.5 to 3, both 1.5 and -1.5 pass and 0.2
            // fails. The signed rate is what gets sent.
            var validRate = Rate == 0; // stop is always a valid rate
            foreach (IRate rate in this.AxisRates(Axis))
            {
                if (Math.Abs(Rate) >= rate.Minimum && Math.Abs(Rate) <= rate.Maximum)
                {
                    validRate = true;
                }
            }
            // NaN fails every comparison and is not 0, so validRate is already false for it.
            // Infinity is rejected here even if some range's Maximum would admit it.
            if (!validRate || double.IsNaN(Rate) || double.IsInfinity(Rate))
            {
                throw new InvalidValueException("MoveAxis: rate is outside AxisRates");
            }

            // The parked check comes after argument validation, so a bad axis or rate is reported
            // as such even on a parked mount.
            this.CheckNotParked("MoveAxis");
            // The axis is sent as its enum number: 0 for primary, 1 for secondary.
            TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.MoveAxis((int)Axis, Rate), t));
        }

        public void Park()
        {
            this.CheckConnected("Park");
            // Has no parked check, so a repeated Park goes to the server. Unpark likewise runs
            // without one.
            TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.Park(), t));
        }

        public void PulseGuide(GuideDirections Direction, int Duration)
        {
            this.CheckConnected("PulseGuide");
            // A zero duration is accepted. Because this test comes before the parked check, a
            // negative duration is reported even while parked.
            if (Duration < 0)
            {
                throw new InvalidValueException("PulseGuide: duration must not be negative");
            }

            this.CheckNotParked("PulseGuide");

            // The server takes the direction as one letter: e, w, n or s.
            string strDirection;
            switch (Direction)
            {
                case GuideDirections.guideEast:
                    strDirection = "e";
                    break;
                case GuideDirections.guideWest:
                    strDirection = "w";
                    break;
                case GuideDirections.guideNorth:
                    strDirection = "n";
                    break;
                case GuideDirections.guideSouth:
                    strDirection = "s";
                    break;
                default:
                    throw new InvalidValueException("PulseGuide");
            }

            // The timeout grows with the pulse: a 500 ms pulse gets 2500 ms before the call is
            // cancelled.
            TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.PulseGuide(strDirection, Duration), t), 2000 + Duration); // add some tolerance to account for communication latency
        }

        public double RightAscension
        {
            get
            {
                this.CheckConnected("RightAscension");
                return TCall(t => this.pipe_.InvokeAsync<IMount, double>(im => im.RightAscension(), t));
            }
        }
        public double RightAscensionRate
        {
            get
            {
                this.CheckConnected("RightAscensionRate");
                return TCall(t => this.pipe_.InvokeAsync<IMount, double>(im => im.GetRightAscensionRate(), t));
            }
            set
            {
                this.CheckConnected("RightAscensionRate");
                throw new PropertyNotImplementedException("RightAscensionRate", true);  // not supported by TMount
            }
        }

        public void SetPark()
        {
            throw new MethodNotImplementedException("SetPark");
        }

        public PierSide SideOfPier
        {
            get
            {
                this.CheckConnected("SideOfPier");
                // The server's integer is cast to PierSide without a range check, so any value it
                // sends is passed on as is.
                return (ASCOM.DeviceInterface.PierSide)TCall(t => this.pipe_.InvokeAsync<IMount, int>(im => im.SideOfPier(), t));
            }
            set
            {
                throw new PropertyNotImplementedException("SideOfPier", true);  // the driver never has access to this, with any mount type
            }
        }

		public double SiderealTime
		{
			get
			{
				this.CheckConnected("SiderealTime");
                return TCall(t => this.pipe_.InvokeAsync<IMount, double>(im => im.SiderealTime(), t));
            }
        }

		public double SiteElevation
		{
			get
			{
				this.CheckConnected("SiteElevation");
                return TCall(t => this.pipe_.InvokeAsync<IMount, double>(im => im.GetSiteElevation(), t));
            }
			set
			{
				this.CheckConnected("SiteElevation");
                TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.SetSiteElevation(value), t));
            }
        }

		public double SiteLatitude
		{
			get
			{
				this.CheckConnected("SiteLatitude");
                return TCall(t => this.pipe_.InvokeAsync<IMount, double>(im => im.GetSiteLatitude(), t));
            }
			set
			{
				this.CheckConnected("SiteLatitude");
                TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.SetSiteLatitude(value), t));
            }
        }

		public double SiteLongitude
		{
			get
			{
				this.CheckConnected("SiteLongitude");
                return TCall(t => this.pipe_.InvokeAsync<IMount, double>(im => im.GetSiteLongitude(), t));
            }
			set
			{
				this.CheckConnected("SiteLongitude");
                TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.SetSiteLongitude(value), t));
            }
        }

		public short SlewSettleTime
		{
			get
			{
				throw new PropertyNotImplementedException("SlewSettleTime", false);
			}
			set
			{
				throw new PropertyNotImplementedException("SlewSettleTime", true);
			}
		}

		public void SlewToAltAz(double Azimuth, double Altitude)
        {
            throw new MethodNotImplementedException("SlewToAltAz");
        }

        public void SlewToAltAzAsync(double Azimuth, double Altitude)
        {
            throw new MethodNotImplementedException("SlewToAltAzAsync");
        }

        public void SlewToCoordinates(double RightAscension, double Declination)
        {
            this.CheckConnected("SlewToCoordinates");
            this.CheckNotParked("SlewToCoordinates");
            // The synchronous slew blocks for up to 65000 ms. Past that, the caller gets
            // DriverException "Pipe timeout".
            TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.SlewToCoordinates(RightAscension, Declination), t), 65000);
        }

        public void SlewToCoordinatesAsync(double RightAscension, double Declination)
        {
            this.CheckConnected("SlewToCoordinatesAsync");
            this.CheckNotParked("SlewToCoordinatesAsync");
            // The async form allows only 5000 ms for the call to return. Clients follow progress
            // through Slewing.
            TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.SlewToCoordinatesAsync(RightAscension, Declination), t), 5000);
        }

        public void SlewToTarget()
        {
            this.CheckConnected("SlewToTarget");
            this.CheckNotParked("SlewToTarget");
            // Uses the target that TargetRightAscension and TargetDeclination stored on the
            // server, with the same 65000 ms limit as SlewToCoordinates.
            TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.SlewToTarget(), t), 65000);
        }

        public void SlewToTargetAsync()
        {
            this.CheckConnected("SlewToTargetAsync");
            this.CheckNotParked("SlewToTargetAsync");
            TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.SlewToTargetAsync(), t), 5000);
        }

        public bool Slewing
        {
			get
			{
				this.CheckConnected("Slewing");
                return TCall(t => this.pipe_.InvokeAsync<IMount, bool>(im => im.Slewing(), t));
            }
        }

        public void SyncToAltAz(double Azimuth, double Altitude)
        {
            throw new MethodNotImplementedException("SyncToAltAz");
        }

        public void SyncToCoordinates(double RightAscension, double Declination)
        {
            this.CheckConnected("SyncToCoordinates");
            this.CheckNotParked("SyncToCoordinates");
            TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.SyncToCoordinates(RightAscension, Declination), t));
        }

        public void SyncToTarget()
        {
            this.CheckConnected("SyncToTarget");
            this.CheckNotParked("SyncToTarget");
            TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.SyncToTarget(), t));
        }

        public double TargetDeclination
        {
			get
			{
				this.CheckConnected("TargetDeclination");
                return TCall(t => this.pipe_.InvokeAsync<IMount, double>(im => im.GetTargetDeclination(), t));
            }
			set
			{
				this.CheckConnected("TargetDeclination");
                TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.SetTargetDeclination(value), t));
            }
        }

        public double TargetRightAscension
        {
			get
			{
				this.CheckConnected("TargetRightAscension");
                return TCall(t => this.pipe_.InvokeAsync<IMount, double>(im => im.GetTargetRightAscension(), t));
            }
			set
			{
				this.CheckConnected("TargetRightAscension");
                TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.SetTargetRightAscension(value), t));
            }
        }

        public bool Tracking
        {
			get
			{
				this.CheckConnected("Tracking");
                return TCall(t => this.pipe_.InvokeAsync<IMount, bool>(im => im.GetTracking(), t));
            }
			set
			{
				this.CheckConnected("Tracking");
                TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.SetTracking(value), t));
            }
        }

        public DriveRates TrackingRate
        {
			get
			{
				this.CheckConnected("TrackingRate");
                // The server's integer is cast to DriveRates unchecked.
                return (ASCOM.DeviceInterface.DriveRates)TCall(t => this.pipe_.InvokeAsync<IMount, int>(im => im.GetTrackingRate(), t));
            }
			set
			{
				this.CheckConnected("TrackingRate");
				// Only sidereal, lunar and solar are forwarded, as their enum numbers. driveKing
				// and any undefined value get InvalidValueException without a server call.
				switch (value)
				{
					case DriveRates.driveSidereal:
					case DriveRates.driveLunar:
					case DriveRates.driveSolar:
						TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.SetTrackingRate((int)value), t));
						return;
				}
				throw new InvalidValueException("TrackingRate: unsupported rate");
			}
        }
        public ITrackingRates TrackingRates
        {
            get
            {
                // A local object, returned without a connection check.
                return trackingRates_;
            }
        }

		public DateTime UTCDate
		{
			get
			{
				this.CheckConnected("UTCDate");
                return TCall(t => this.pipe_.InvokeAsync<IMount, DateTime>(im => im.GetUTCDate(), t));
            }
			set
			{
				this.CheckConnected("UTCDate");
                TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.SetUTCDate(value), t));
            }
        }

        public void Unpark()
        {
            this.CheckConnected("Unpark");
            TCall(t => this.pipe_.InvokeAsync<IMount>(im => im.Unpark(), t));
        }
        #endregion

        #region ASCOM Registration

        /// <summary>
        /// This function registers the driver with the ASCOM Chooser and
        /// is called automatically whenever this class is registered for COM Interop.
        /// </summary>
        /// <param name="t">Type of the class being registered, not used.</param>
        /// <remarks>
        /// This method typically runs in two distinct situations:
        /// <list type="numbered">
        /// <item>
        /// In Visual Studio, when the project is successfully built.
        /// For this to work correctly, the option <c>Register for COM Interop</c>
        /// must be enabled in the project settings.
        /// </item>
        /// <item>During setup, when the installer registers the assembly for COM Interop.</item>
        /// </list>
        /// This technique should mean that it is never necessary to manually register a driver with ASCOM.
        /// </remarks>
        [ComRegisterFunction]
		public static void RegisterASCOM(Type t)
		{
            global::DllUtil.RegUnregASCOM(true, "Telescope", driverId_, driverDesc_, typeof(Mount));
        }

        /// <summary>
		/// This function unregisters the driver from the ASCOM Chooser and
		/// is called automatically whenever this class is unregistered from COM Interop.
		/// </summary>
		/// <param name="t">Type of the class being registered, not used.</param>
		/// <remarks>
		/// This method typically runs in two distinct situations:
		/// <list type="numbered">
		/// <item>
		/// In Visual Studio, when the project is cleaned or prior to rebuilding.
		/// For this to work correctly, the option <c>Register for COM Interop</c>
		/// must be enabled in the project settings.
		/// </item>
		/// <item>During uninstall, when the installer unregisters the assembly from COM Interop.</item>
		/// </list>
		/// This technique should mean that it is never necessary to manually unregister a driver from ASCOM.
		/// </remarks>
		[ComUnregisterFunction]
		public static void UnregisterASCOM(Type t)
		{
            // Uses the same arguments as RegisterASCOM except for the first flag.
            global::DllUtil.RegUnregASCOM(false, "Telescope", driverId_, driverDesc_, typeof(Mount));
        }

        #endregion
        #region Private properties and methods

        /// <summary>
        /// Unlike the public Connected getter, this calls ConnectPipe first, so a guard on a
        /// disconnected driver runs the connect path. A pipe failure then throws
        /// NotConnectedException "Failed to connect pipe" instead of returning false. With a live
        /// pipe it returns the server's own connection state.
        /// </summary>
        private bool IsConnected
        {
            get
            {
                this.ConnectPipe();
                // ConnectPipe has either thrown or left a connected client, so this test matters
                // only if the client drops in between.
                if (this.pipe_ == null || this.pipe_.State != PipeMethodCalls.PipeState.Connected)
                {
                    return false;
                }
                return this.TCall(t => this.pipe_.InvokeAsync<IMount, bool>(im => im.IsConnected(), t));
            }
        }

        /// <summary>
        /// Reading AtPark repeats the connection check and adds one server call. A failure there
        /// propagates in place of ParkedException.
        /// </summary>
        private void CheckNotParked(string message)
        {
            if (this.AtPark)
            {
                throw new ParkedException(message);
            }
        }
        /// <summary>
        /// message names the calling member and becomes the NotConnectedException text.
        /// </summary>
        private void CheckConnected(string message)
        {
            if (!this.IsConnected)
            {
                throw new NotConnectedException(message);
            }
        }
        #endregion
    }
}
