// Stand-in for the telescope mount (device) used to run TMount without hardware. This file is the
// mount itself: pointing, clock, site and settings, and the reply to each ":...#" command in the
// form that Impl.cs and GUtil (util.cs) parse. Commands that Impl writes with Send get no reply
// (null), because Impl would read any reply as the answer to its next Get.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MountSimulator
{
    /// <summary>
    /// One simulated mount. Every public member takes the same lock, so all connections can share
    /// one instance. Time-dependent state (slews, axis moves, the sky turning) is brought up to date
    /// from the machine clock at the start of every call, so no timer thread is needed.
    /// </summary>
    internal sealed class MountState
    {
        // Impl converts rates with 15.041084 arcsec/s for 1x sidereal.
        private const double SiderealArcsecPerSecond = 15.041084;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly DateTime J2000 = new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // Move rates for ":R0#" to ":R9#", in multiples of sidereal.
        private static readonly double[] LevelRates = { 0.5, 1, 2, 4, 8, 16, 32, 64, 128, 256 };

        private enum MotionKind { Goto, Park, Home }

        /// <summary>A goto, park or home move: interpolated from start to target over Seconds.</summary>
        private sealed class Motion
        {
            public MotionKind Kind;
            public DateTime Start;
            public double Seconds;
            public double StartRa, StartDec;
            // RA in hours, or hour angle in hours when TargetIsHourAngle (park and home are fixed
            // mount positions, so their RA keeps changing with the sky).
            public double Target;
            public bool TargetIsHourAngle;
            public double TargetDec;
        }

        private readonly object sync_ = new object();

        // Pointing. While tracking the RA stays fixed; while not tracking the hour angle does.
        private bool tracking_;
        private double raFixed_;
        private double haFixed_;
        private double dec_;
        private DateTime lastAdvance_ = DateTime.UtcNow;
        private Motion motion_;
        private bool moveEast_, moveWest_, moveNorth_, moveSouth_;
        private double moveRate_ = 16;      // :RV, multiples of sidereal
        private double guideRate_ = 0.5;    // :Sgr, multiples of sidereal
        private int trackRate_;             // :GT, 0 sidereal, 1 lunar, 2 solar
        private double customTrackRate_ = 1;

        private bool parked_;
        private bool atHome_ = true;
        private double parkHa_ = 0, parkDec_ = 0;
        private double homeHa_ = 0, homeDec_ = 90;
        private double targetRa_ = double.NaN, targetDec_ = double.NaN;

        // Site and clock. The mount clock is the machine clock (UTC) plus clockOffset_.
        private double latitude_ = 40;
        private double longitude_ = 116;    // east positive
        private int zoneMinutes_ = 8 * 60;
        private TimeSpan clockOffset_ = TimeSpan.Zero;
        private double lstOffset_;          // hours, set by :SS

        // Settings that are only stored and read back.
        private bool equatorial_ = true;
        private int loadMode_ = 1;
        private int beepMode_;
        private int maxMoveRate_ = 16;
        private int lowerAltitude_ = 10;
        private int upperAltitude_ = 60;
        private bool altitudeLimit_ = true;
        private string meridianFlip_ = "11+08";
        private string baseAngle_ = "0";
        private string currentProtect_ = "15";
        private string tempProtect_ = "80";
        private string bleName_ = DefaultBleName;
        private const string DefaultBleName = "TMOUNT_000000";

        // Identity.
        private string model_ = "TMOUNT";
        private string mountVersion_ = "1.24.00";
        private string handControllerVersion_ = "1.24.01";
        private double moveSeconds_ = 3;

        // Last firmware update that reached the flash command.
        private int updatesFinished_;
        private string lastUpdatePart_;
        private byte[] lastUpdateImage_;
        private byte[] lastFlashCommand_;

        public MountState()
        {
            dec_ = homeDec_;
            haFixed_ = homeHa_;
        }

        #region Knobs for tests

        public double RightAscension
        {
            get { lock (sync_) { DateTime now = Advance(); return Ra(now); } }
            set { lock (sync_) { DateTime now = Advance(); SetRaDec(value, dec_, now); } }
        }

        public double Declination
        {
            get { lock (sync_) { Advance(); return dec_; } }
            set { lock (sync_) { DateTime now = Advance(); SetRaDec(Ra(now), value, now); } }
        }

        public bool Tracking
        {
            get { lock (sync_) { Advance(); return tracking_; } }
            set { lock (sync_) { DateTime now = Advance(); SetTracking(value, now); } }
        }

        public bool AtHome
        {
            get { lock (sync_) { Advance(); return atHome_; } }
            set { lock (sync_) { Advance(); atHome_ = value; } }
        }

        public bool Parked
        {
            get { lock (sync_) { Advance(); return parked_; } }
            set
            {
                lock (sync_)
                {
                    DateTime now = Advance();
                    parked_ = value;
                    if (value)
                    {
                        StopAll();
                        SetTracking(false, now);
                    }
                }
            }
        }

        public bool Slewing
        {
            get { lock (sync_) { Advance(); return !IsIdle(); } }
        }

        public string Model
        {
            get { lock (sync_) return model_; }
            set { lock (sync_) model_ = value; }
        }

        public string MountVersion
        {
            get { lock (sync_) return mountVersion_; }
            set { lock (sync_) mountVersion_ = value; }
        }

        public string HandControllerVersion
        {
            get { lock (sync_) return handControllerVersion_; }
            set { lock (sync_) handControllerVersion_ = value; }
        }

        public double MoveSeconds
        {
            get { lock (sync_) return moveSeconds_; }
            set { lock (sync_) moveSeconds_ = Math.Max(0, value); }
        }

        public int UpdatesFinished { get { lock (sync_) return updatesFinished_; } }
        public string LastUpdatePart { get { lock (sync_) return lastUpdatePart_; } }
        public byte[] LastUpdateImage { get { lock (sync_) return Copy(lastUpdateImage_); } }
        public byte[] LastFlashCommand { get { lock (sync_) return Copy(lastFlashCommand_); } }

        public void RecordUpdate(string part, byte[] image, byte[] flashCommand)
        {
            lock (sync_)
            {
                updatesFinished_++;
                lastUpdatePart_ = part;
                lastUpdateImage_ = Copy(image);
                lastFlashCommand_ = Copy(flashCommand);
            }
        }

        private static byte[] Copy(byte[] data)
        {
            return data == null ? null : (byte[])data.Clone();
        }

        #endregion

        /// <summary>
        /// Runs one command. body is the text between ':' and '#'. Returns the reply including its
        /// '#', or null when the mount stays silent (Send-only or unknown commands).
        /// </summary>
        public string Execute(string body)
        {
            lock (sync_)
            {
                DateTime now = Advance();
                return Dispatch(body, now);
            }
        }

        private string Dispatch(string c, DateTime now)
        {
            switch (c)
            {
                // Status and position (Get)
                case "GU": return Status() + "#";
                case "GR": return FormatHms(Ra(now)) + "#";
                case "GD": return FormatDms(dec_, 2, true) + "#";
                case "GA": { double alt, az; AltAz(now, out alt, out az); return FormatDms(alt, 2, true) + "#"; }
                case "GZ": { double alt, az; AltAz(now, out alt, out az); return FormatDms(az, 3, false) + "#"; }
                case "GS": return FormatHms(Lst(now)) + "#";
                // Hour angle >= 0 looks west, with the tube on the east side of the pier (0).
                case "Gm": return (HourAngle(now) >= 0 ? "0" : "1") + "#";
                case "Gr": return FormatHms(double.IsNaN(targetRa_) ? 0 : targetRa_) + "#";
                case "Gd": return FormatDms(double.IsNaN(targetDec_) ? 0 : targetDec_, 2, true) + "#";
                case "GPS": return (parked_ ? "2" : IsParking() ? "1" : "0") + "#";
                case "GTS": return (tracking_ ? "1" : "0") + "#";
                case "GT": return trackRate_.ToString(Inv) + "#";
                case "Ggr": return guideRate_.ToString("0.0", Inv) + "#";
                case "GRV": return moveRate_.ToString("0000.00", Inv) + "#";
                case "GRl": return maxMoveRate_.ToString(Inv) + "#";

                // Clock and site (Get)
                case "GC": return LocalTime(now).ToString("MM/dd/yy", Inv) + "#";
                case "GL": return LocalTime(now).ToString("HH:mm:ss", Inv) + "#";
                case "GG": return FormatZone(zoneMinutes_) + "#";
                case "Gt": return FormatDms(latitude_, 2, true) + "#";
                case "Gg": return FormatDms(longitude_, 3, true) + "#";

                // Identity (Get)
                case "GEM": return (equatorial_ ? "AP" : "AZ") + "#";
                case "GVP": return model_ + "#";
                case "GV": return mountVersion_ + "#";
                case "GMV": return handControllerVersion_ + "#";
                case "GMVP": return "MHC#";

                // Motion with a reply (Get)
                case "CM":
                    // Impl counts "0#" as success here.
                    if (!double.IsNaN(targetRa_) && !double.IsNaN(targetDec_))
                    {
                        SetRaDec(targetRa_, targetDec_, now);
                    }
                    return "0#";
                case "Te":
                    if (parked_) return "0#";
                    SetTracking(true, now);
                    atHome_ = false;    // tracking turns the RA axis away from home
                    return "1#";
                case "Td": SetTracking(false, now); return "1#";
                case "SPc": parkHa_ = HourAngle(now); parkDec_ = dec_; return "1#";
                case "SH": homeHa_ = HourAngle(now); homeDec_ = dec_; atHome_ = true; return "1#";

                // Motion without a reply (Send)
                case "Q": StopAll(); return null;
                case "Me": StartAxisMove(ref moveEast_); return null;
                case "Mw": StartAxisMove(ref moveWest_); return null;
                case "Mn": StartAxisMove(ref moveNorth_); return null;
                case "Ms": StartAxisMove(ref moveSouth_); return null;
                case "Qe": moveEast_ = false; return null;
                case "Qw": moveWest_ = false; return null;
                case "Qn": moveNorth_ = false; return null;
                case "Qs": moveSouth_ = false; return null;
                case "MP1": if (!parked_) StartMotion(MotionKind.Park, parkHa_, true, parkDec_, now); return null;
                case "MP0": parked_ = false; return null;
                case "MH": StartMotion(MotionKind.Home, homeHa_, true, homeDec_, now); return null;
                case "MFH": StartMotion(MotionKind.Home, homeHa_, true, homeDec_, now); return null;
                case "TQ": trackRate_ = 0; return null;
                case "TL": trackRate_ = 1; return null;
                case "TS": trackRate_ = 2; return null;
                case "FDR": return null;

                // Stored settings (Get)
                case "HvM": loadMode_ = 0; return "1#";
                case "NvM": loadMode_ = 1; return "1#";
                case "LvM": loadMode_ = 2; return "1#";
                case "GvM": return loadMode_.ToString(Inv) + "#";
                case "AP": equatorial_ = true; return "1#";
                case "AA": equatorial_ = false; return "1#";
                case "GBz": return beepMode_.ToString(Inv) + "#";
                case "GTa": return meridianFlip_ + "#";
                case "GLC": return (altitudeLimit_ ? "1" : "0") + "#";
                case "SLE": altitudeLimit_ = true; return "1#";
                case "SLD": altitudeLimit_ = false; return "1#";
                case "Gh": return (lowerAltitude_ < 0 ? "-" : "") + Math.Abs(lowerAltitude_).ToString("00", Inv) + "#";
                case "Go": return upperAltitude_.ToString(Inv) + "#";
                case "NSC": return "1#";
                case "RstErr": return "1#";
                case "GRPI": return baseAngle_ + "#";
                case "GCPI": return currentProtect_ + "#";
                case "GTPI": return tempProtect_ + "#";
                case "GIS01": return "0#";
                case "GIS02": return "0#";
                case "GES": return "0#";
                case "GmV": return "12.0#";
                case "GP08": return "0#";
                case "GMINF": return "APWifiModuleON#";
                case "GBTN": return bleName_ + "#";
                case "RBTFN": bleName_ = DefaultBleName; return "1#";
            }

            string arg;
            // Longer prefixes come before the shorter ones they start with (SCPI before SC, ...).
            if (Arg(c, "SMeq", out arg)) return Goto(arg, now);
            if (Arg(c, "SMMC", out arg)) return SyncRaDec(arg, now);
            if (Arg(c, "SMGE", out arg)) return SetLatitudeLongitude(arg);
            if (Arg(c, "SMINF", out arg)) return "11#";
            if (Arg(c, "EBINF", out arg)) return "A700#";
            if (Arg(c, "SBTN", out arg)) { bleName_ = "TMOUNT_" + arg; return "1#"; }
            if (Arg(c, "SBz", out arg)) return SetInt(arg, 0, 3, ref beepMode_);
            if (Arg(c, "SRl", out arg)) return SetMaxMoveRate(arg);
            if (Arg(c, "SRPI", out arg)) { baseAngle_ = arg; return null; }
            if (Arg(c, "SCPI", out arg)) { currentProtect_ = arg; return null; }
            if (Arg(c, "STPI", out arg)) { tempProtect_ = arg; return null; }
            if (Arg(c, "STa", out arg)) return SetMeridianFlip(arg);
            if (Arg(c, "Sgr", out arg)) { SetGuideRate(arg); return null; }
            if (Arg(c, "SG", out arg)) return SetZone(arg);
            if (Arg(c, "SC", out arg)) return SetDate(arg, now);
            if (Arg(c, "SL", out arg)) return SetTime(arg, now);
            if (Arg(c, "SS", out arg)) return SetLst(arg, now);
            if (Arg(c, "St", out arg)) return SetAngle(arg, 90, ref latitude_);
            if (Arg(c, "Sg", out arg)) return SetAngle(arg, 180, ref longitude_);
            if (Arg(c, "Sr", out arg)) return SetTargetRa(arg);
            if (Arg(c, "Sd", out arg)) return SetTargetDec(arg);
            if (Arg(c, "Sh", out arg)) return SetInt(arg, -30, 89, ref lowerAltitude_);
            if (Arg(c, "So", out arg)) return SetInt(arg, 0, 90, ref upperAltitude_);
            if (Arg(c, "TC", out arg)) return SetCustomTrackRate(arg);
            if (Arg(c, "RV", out arg)) { SetMoveRate(arg); return null; }
            if (Arg(c, "Mg", out arg)) { PulseGuide(arg, now); return null; }
            if (Arg(c, "R", out arg)) { SetMoveLevel(arg); return null; }

            // Unknown command: a real mount ignores it, and so does this one.
            return null;
        }

        private static bool Arg(string command, string prefix, out string arg)
        {
            if (command.Length > prefix.Length && command.StartsWith(prefix, StringComparison.Ordinal))
            {
                arg = command.Substring(prefix.Length);
                return true;
            }
            arg = null;
            return false;
        }

        #region Status

        /// <summary>
        /// Flags: n = not tracking, N = no slew/park/home/axis move running, p/I/P = not parked /
        /// parking / parked, H = at home. Impl looks for "N" and "H".
        /// </summary>
        private string Status()
        {
            var sb = new StringBuilder();
            if (!tracking_) sb.Append('n');
            if (IsIdle()) sb.Append('N');
            sb.Append(parked_ ? 'P' : IsParking() ? 'I' : 'p');
            if (atHome_) sb.Append('H');
            return sb.ToString();
        }

        private bool IsIdle()
        {
            return motion_ == null && !(moveEast_ || moveWest_ || moveNorth_ || moveSouth_);
        }

        private bool IsParking()
        {
            return motion_ != null && motion_.Kind == MotionKind.Park;
        }

        #endregion

        #region Motion

        /// <summary>Brings the pointing up to the current machine time and returns that time.</summary>
        private DateTime Advance()
        {
            DateTime now = DateTime.UtcNow;
            double dt = Math.Max(0, (now - lastAdvance_).TotalSeconds);
            lastAdvance_ = now;

            if (motion_ != null)
            {
                Motion m = motion_;
                double t = m.Seconds <= 0 ? 1 : (now - m.Start).TotalSeconds / m.Seconds;
                double targetRa = m.TargetIsHourAngle ? Wrap24(Lst(now) - m.Target) : m.Target;
                if (t >= 1)
                {
                    SetRaDec(targetRa, m.TargetDec, now);
                    motion_ = null;
                    FinishMotion(m.Kind, now);
                }
                else
                {
                    double ra = m.StartRa + WrapPlusMinus12(targetRa - m.StartRa) * t;
                    double dec = m.StartDec + (m.TargetDec - m.StartDec) * t;
                    SetRaDec(ra, dec, now);
                }
                return now;
            }

            if (moveEast_ || moveWest_ || moveNorth_ || moveSouth_)
            {
                double degrees = moveRate_ * SiderealArcsecPerSecond / 3600.0 * dt;
                double eastWest = (moveEast_ ? 1 : 0) - (moveWest_ ? 1 : 0);
                double northSouth = (moveNorth_ ? 1 : 0) - (moveSouth_ ? 1 : 0);
                SetRaDec(Ra(now) + eastWest * degrees / 15.0, dec_ + northSouth * degrees, now);
            }
            return now;
        }

        private void StartMotion(MotionKind kind, double target, bool targetIsHourAngle, double targetDec, DateTime now)
        {
            moveEast_ = moveWest_ = moveNorth_ = moveSouth_ = false;
            motion_ = new Motion
            {
                Kind = kind,
                Start = now,
                Seconds = moveSeconds_,
                StartRa = Ra(now),
                StartDec = dec_,
                Target = target,
                TargetIsHourAngle = targetIsHourAngle,
                TargetDec = targetDec,
            };
            atHome_ = false;
            parked_ = false;
        }

        private void FinishMotion(MotionKind kind, DateTime now)
        {
            switch (kind)
            {
                case MotionKind.Goto:
                    // Like most mounts, tracking starts once a goto arrives.
                    SetTracking(true, now);
                    break;
                case MotionKind.Park:
                    parked_ = true;
                    SetTracking(false, now);
                    break;
                case MotionKind.Home:
                    atHome_ = true;
                    SetTracking(false, now);
                    break;
            }
        }

        private void StopAll()
        {
            motion_ = null;
            moveEast_ = moveWest_ = moveNorth_ = moveSouth_ = false;
        }

        private void StartAxisMove(ref bool direction)
        {
            // A parked mount and a running goto/park/home ignore the hand-pad buttons.
            if (parked_ || motion_ != null) return;
            direction = true;
            atHome_ = false;
        }

        private string Goto(string arg, DateTime now)
        {
            double ra, dec;
            if (!TryParseRaDec(arg, out ra, out dec)) return "0#";
            if (LocalTime(now).Year % 100 == 0) return "e7#";   // clock not set (Impl refuses "00" too)
            if (parked_) return "e1#";
            targetRa_ = ra;
            targetDec_ = dec;
            StartMotion(MotionKind.Goto, ra, false, dec, now);
            return "1#";
        }

        private string SyncRaDec(string arg, DateTime now)
        {
            double ra, dec;
            if (!TryParseRaDec(arg, out ra, out dec)) return "0#";
            SetRaDec(ra, dec, now);
            return "1#";
        }

        private void PulseGuide(string arg, DateTime now)
        {
            int ms;
            if (arg.Length < 2 || parked_ || motion_ != null) return;
            if (!int.TryParse(arg.Substring(1), NumberStyles.None, Inv, out ms)) return;
            double degrees = guideRate_ * SiderealArcsecPerSecond / 3600.0 * Math.Min(ms, 3000) / 1000.0;
            switch (arg[0])
            {
                case 'n': SetRaDec(Ra(now), dec_ + degrees, now); break;
                case 's': SetRaDec(Ra(now), dec_ - degrees, now); break;
                case 'e': SetRaDec(Ra(now) + degrees / 15.0, dec_, now); break;
                case 'w': SetRaDec(Ra(now) - degrees / 15.0, dec_, now); break;
                default: return;
            }
            atHome_ = false;
        }

        private void SetMoveRate(string arg)
        {
            double rate;
            if (double.TryParse(arg, NumberStyles.Float, Inv, out rate) && rate >= 0) moveRate_ = rate;
        }

        private void SetMoveLevel(string arg)
        {
            int level;
            if (int.TryParse(arg, NumberStyles.None, Inv, out level) && level >= 0 && level < LevelRates.Length)
            {
                moveRate_ = LevelRates[level];
            }
        }

        private void SetGuideRate(string arg)
        {
            double rate;
            if (double.TryParse(arg, NumberStyles.Float, Inv, out rate) && rate >= 0.1 && rate <= 0.9) guideRate_ = rate;
        }

        private string SetCustomTrackRate(string arg)
        {
            double rate;
            if (!double.TryParse(arg, NumberStyles.Float, Inv, out rate)) return "0#";
            customTrackRate_ = rate;
            return "1#";
        }

        private string SetMaxMoveRate(string arg)
        {
            int rate;
            if (!int.TryParse(arg, NumberStyles.None, Inv, out rate) || (rate != 2 && rate != 8 && rate != 16)) return "0#";
            maxMoveRate_ = rate;
            return "1#";
        }

        private string SetMeridianFlip(string arg)
        {
            if (!Regex.IsMatch(arg, @"^[01][01][+-]\d\d$")) return "0#";
            meridianFlip_ = arg;
            return "1#";
        }

        private string SetTargetRa(string arg)
        {
            double ra;
            if (!TryParseHms(arg, out ra)) return "0#";
            targetRa_ = ra;
            return "1#";
        }

        private string SetTargetDec(string arg)
        {
            double dec;
            if (!TryParseDms(arg, out dec) || Math.Abs(dec) > 90) return "0#";
            targetDec_ = dec;
            return "1#";
        }

        private static string SetInt(string arg, int min, int max, ref int field)
        {
            int value;
            if (!int.TryParse(arg, NumberStyles.AllowLeadingSign, Inv, out value) || value < min || value > max) return "0#";
            field = value;
            return "1#";
        }

        #endregion

        #region Pointing and sky

        private double Ra(DateTime now)
        {
            return tracking_ ? raFixed_ : Wrap24(Lst(now) - haFixed_);
        }

        private double HourAngle(DateTime now)
        {
            return WrapPlusMinus12(Lst(now) - Ra(now));
        }

        private void SetRaDec(double ra, double dec, DateTime now)
        {
            dec_ = Math.Max(-90, Math.Min(90, dec));
            if (tracking_)
                raFixed_ = Wrap24(ra);
            else
                haFixed_ = WrapPlusMinus12(Lst(now) - ra);
        }

        private void SetTracking(bool on, DateTime now)
        {
            double ra = Ra(now);
            tracking_ = on;
            SetRaDec(ra, dec_, now);
        }

        /// <summary>Local sidereal time in hours, from the mount clock and the site longitude.</summary>
        private double Lst(DateTime now)
        {
            double days = (now + clockOffset_ - J2000).TotalDays;
            double gmst = 18.697374558 + 24.06570982441908 * days;
            return Wrap24(gmst + longitude_ / 15.0 + lstOffset_);
        }

        private void AltAz(DateTime now, out double altitude, out double azimuth)
        {
            const double rad = Math.PI / 180.0;
            double ha = HourAngle(now) * 15.0 * rad;
            double dec = dec_ * rad;
            double lat = latitude_ * rad;
            double sinAlt = Math.Sin(dec) * Math.Sin(lat) + Math.Cos(dec) * Math.Cos(lat) * Math.Cos(ha);
            altitude = Math.Asin(Math.Max(-1, Math.Min(1, sinAlt))) / rad;
            // Azimuth from north through east.
            double y = -Math.Cos(dec) * Math.Sin(ha);
            double x = Math.Sin(dec) * Math.Cos(lat) - Math.Cos(dec) * Math.Sin(lat) * Math.Cos(ha);
            azimuth = Math.Atan2(y, x) / rad;
            if (azimuth < 0) azimuth += 360;
        }

        private static double Wrap24(double hours)
        {
            hours %= 24.0;
            return hours < 0 ? hours + 24.0 : hours;
        }

        private static double WrapPlusMinus12(double hours)
        {
            double h = Wrap24(hours);
            return h >= 12 ? h - 24 : h;
        }

        #endregion

        #region Clock and site

        private DateTime LocalTime(DateTime now)
        {
            return now + clockOffset_ + TimeSpan.FromMinutes(zoneMinutes_);
        }

        private void SetLocalTime(DateTime local, DateTime now)
        {
            clockOffset_ = local - TimeSpan.FromMinutes(zoneMinutes_) - now;
        }

        private string SetDate(string arg, DateTime now)
        {
            DateTime date;
            if (!DateTime.TryParseExact(arg, "MM/dd/yy", Inv, DateTimeStyles.None, out date)) return "0#";
            SetLocalTime(date.Date + LocalTime(now).TimeOfDay, now);
            return "1#";
        }

        private string SetTime(string arg, DateTime now)
        {
            double hours;
            if (!TryParseHms(arg, out hours)) return "0#";
            SetLocalTime(LocalTime(now).Date + TimeSpan.FromSeconds(Math.Round(hours * 3600)), now);
            return "1#";
        }

        /// <summary>":SG+08#", ":SG+08:00#", ":SG-05:30#". The mount clock (UTC) is kept.</summary>
        private string SetZone(string arg)
        {
            Match m = Regex.Match(arg, @"^([+-]?)(\d{1,2})(?::?(\d{2}))?$");
            if (!m.Success) return "0#";
            int hours = int.Parse(m.Groups[2].Value, Inv);
            int minutes = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, Inv) : 0;
            if (hours > 14 || minutes > 59) return "0#";
            zoneMinutes_ = (m.Groups[1].Value == "-" ? -1 : 1) * (hours * 60 + minutes);
            return "1#";
        }

        private string SetLst(string arg, DateTime now)
        {
            double lst;
            if (!TryParseHms(arg, out lst)) return "0#";
            lstOffset_ = WrapPlusMinus12(lstOffset_ + lst - Lst(now));
            return "1#";
        }

        private static string SetAngle(string arg, double limit, ref double field)
        {
            double value;
            if (!TryParseDms(arg, out value) || Math.Abs(value) > limit) return "0#";
            field = value;
            return "1#";
        }

        /// <summary>":SMGE+40*00:00&amp;-116*00:00#": the longitude comes west positive here.</summary>
        private string SetLatitudeLongitude(string arg)
        {
            string[] parts = arg.Split('&');
            double lat, lon;
            if (parts.Length != 2 || !TryParseDms(parts[0], out lat) || !TryParseDms(parts[1], out lon) ||
                Math.Abs(lat) > 90 || Math.Abs(lon) > 180)
            {
                return "0#";
            }
            latitude_ = lat;
            longitude_ = -lon;
            return "1#";
        }

        #endregion

        #region Formats

        /// <summary>Hours as HH:MM:SS.</summary>
        private static string FormatHms(double hours)
        {
            long s = (long)Math.Round(Wrap24(hours) * 3600) % 86400;
            return string.Format(Inv, "{0:00}:{1:00}:{2:00}", s / 3600, s / 60 % 60, s % 60);
        }

        /// <summary>Degrees as sDD*MM:SS (signed) or DDD*MM:SS (azimuth).</summary>
        private static string FormatDms(double degrees, int degreeDigits, bool signed)
        {
            long s = (long)Math.Round(Math.Abs(degrees) * 3600);
            if (!signed) s %= 360 * 3600;
            string sign = signed ? (degrees < 0 && s > 0 ? "-" : "+") : "";
            string d = (s / 3600).ToString(new string('0', degreeDigits), Inv);
            return string.Format(Inv, "{0}{1}*{2:00}:{3:00}", sign, d, s / 60 % 60, s % 60);
        }

        private static string FormatZone(int minutes)
        {
            int a = Math.Abs(minutes);
            return string.Format(Inv, "{0}{1:00}:{2:00}", minutes < 0 ? "-" : "+", a / 60, a % 60);
        }

        /// <summary>"HH:MM:SS", "HH:MM:SS.s", "HH:MM" or "HHMMSS" to hours.</summary>
        private static bool TryParseHms(string text, out double hours)
        {
            hours = 0;
            Match m = Regex.Match(text, @"^(\d{1,2}):(\d{1,2})(?::(\d{1,2}(?:\.\d*)?))?$");
            if (!m.Success) m = Regex.Match(text, @"^(\d{2})(\d{2})(\d{2})$");
            if (!m.Success) return false;
            double h = double.Parse(m.Groups[1].Value, Inv);
            double min = double.Parse(m.Groups[2].Value, Inv);
            double sec = m.Groups[3].Success ? double.Parse(m.Groups[3].Value, Inv) : 0;
            if (h >= 24 || min >= 60 || sec >= 60) return false;
            hours = h + min / 60 + sec / 3600;
            return true;
        }

        /// <summary>"sDD*MM:SS", "sDDD*MM:SS.000", "DD*MM" (also ':' or '°' after degrees) to degrees.</summary>
        private static bool TryParseDms(string text, out double degrees)
        {
            degrees = 0;
            Match m = Regex.Match(text, @"^([+-]?)(\d{1,3})[*:\u00B0](\d{1,2})(?:[:'](\d{1,2}(?:\.\d*)?))?$");
            if (!m.Success) return false;
            double d = double.Parse(m.Groups[2].Value, Inv);
            double min = double.Parse(m.Groups[3].Value, Inv);
            double sec = m.Groups[4].Success ? double.Parse(m.Groups[4].Value, Inv) : 0;
            if (min >= 60 || sec >= 60) return false;
            degrees = d + min / 60 + sec / 3600;
            if (m.Groups[1].Value == "-") degrees = -degrees;
            return true;
        }

        /// <summary>"HH:MM:SS&amp;sDD*MM:SS" as sent with :SMeq and :SMMC.</summary>
        private static bool TryParseRaDec(string text, out double ra, out double dec)
        {
            ra = dec = 0;
            string[] parts = text.Split('&');
            return parts.Length == 2 && TryParseHms(parts[0], out ra) &&
                   TryParseDms(parts[1], out dec) && Math.Abs(dec) <= 90;
        }

        #endregion
    }
}
