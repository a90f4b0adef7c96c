/*
 * Shared message, command and setting codes for the mount code. The eventRun delegate carries a
 * MsgTypes tag, a string and an optional data object, so one callback signature serves every
 * message kind. eCMD gives a code to each get, set and event request. The smaller enums name load
 * modes, tracking rates and result codes.
 */
using System.IO.Ports;

namespace ASCOM.TMount
{
    /// <summary>
    /// Callers may omit data, in which case it arrives as null, so handlers of text-only message
    /// kinds get a null object.
    /// </summary>
    public delegate void eventRun(MsgTypes type, string str, object data = null);

    public enum MsgTypes
    {
        BluetoothDevice,
        BluetoothStatus,
        BluetoothData,
        NotifyTxt,
        SendNum
    }

    /// <summary>
    /// Values are implicit integers counted from NONE at zero in declaration order. Inserting a
    /// member in the middle shifts every later value, so anything that stores or exchanges these
    /// numbers depends on the order kept here.
    /// </summary>
    public enum eCMD
    {
        NONE,

        // Get Command
        GET_DATE,
        GET_TIME,
        GET_DATETIME,
        GET_LST,
        GET_TIMEZONE,
        GET_LATI,
        GET_LONGI,
        GET_TARGET_RA,
        GET_TARGET_DEC,
        GET_RA,
        GET_DEC,
        GET_AZ,
        GET_AL,
        GET_PIER,
        GET_TRACKMODE,
        GET_STATUS,
        GET_MODE,
        GET_FWVER,
        GET_MODEL,
        GET_TRACK_RATE,
        GET_TRACK_STATUS,
        GET_GUIDE_RATE,
        GET_PARK_STATUS,

        GET_GOTO_MIN_ALTITUDE,
        GET_MAXMOVERATE,
        GET_MOVE_RATE,
        GET_BEEPMODE,
        GET_MERIDIANFLIP,
        GET_ALTITUDELIMITENABLE,
        GET_ALTITUDEUPPERLIMIT,
        GET_ALTITUDELOWERLIMIT,
        GET_LOADMODE,
        GET_EQUIPMENTMODE,
        GET_TYPE,
        GET_VOLTAGE,
        GET_GP08,
        GET_WLAN,
        GET_BLE,

        GET_RASTATUS,
        GET_DECSTATUS,
        GET_TOTALSTATUS,
        // Set Command        
        SET_WLAN,
        RESET_WLAN,
        SET_BLE,
        RESET_BLE,
        SET_BRIDGE,

        SET_DATE,
        SET_TIME,
        SET_TIMEZONE,
        SET_LONGI,
        SET_LATI,
        SET_UTC,
        SET_LATI_LONGI,
        SET_LST,

        SET_TARGET_RA,
        SET_TARGET_DEC,
        SET_GOTO,
        SET_GOTO_MIN_ALTITUDE,
        SET_TARGET_RADEC,

        SET_SYNC_RADEC,
        SET_SYNC,

        SET_TRACKING,
        SET_USERDEFINED_TRACK_RATE,

        SET_MAXMOVERATE,
        SET_BEEPMODE,
        SET_MERIDIANFLIP,
        SET_ALTITUDELIMIT,
        SET_ALTITUDEUPPERLIMIT,
        SET_ALTITUDELOWERLIMIT,
        SET_CLEARALIGNDATA,

        // EVENT        
        EVT_CONNECT,
        EVT_SETUPDIALOG,
        EVT_SETUPDIALOG_CLOSE,
        EVT_STATUS,
        EVT_TRACKING_STATUS,

        EVT_PARK,
        EVT_PARKBTN,
        EVT_PARKBTNTRUE,
        EVT_ERROR,

        UPDATE
    };

    public enum eLOADMODE
    {
        HEAVYMODE,
        NORMALMODE,
        LIGHTMODE
    }

    /// <summary>
    /// Not public, so only code inside this assembly can use these names.
    /// </summary>
    enum eTRACKRATE
    {
        driveSidereal,
        driveLunar,
        driveSolar,
        driveKing
    }

    /// <summary>
    /// OK is zero and FAILED is one; E1 to E13 follow as two to fourteen.
    /// </summary>
    enum eErrCode
    {
        OK,
        FAILED,
        E1,
        E2,
        E3,
        E4,
        E5,
        E6,
        E7,
        E8,
        E9,
        E10,
        E11,
        E12,
        E13
    }
}
