/*
 * Configures an HL7 translator module. At initialization it sets the timestamp format and builds
 * value maps for race, relationship, sex and priority, each only when its boolean parameter is on;
 * a map whose flag is off is never assigned. It answers device-info requests with an interface
 * descriptor built from the module's own identity, and returns each queued log entry's storage
 * unchanged.
 */
using prineTia.Framework;

namespace prineTia.Translator.CureMdOrders;

public class QuaritoCureMdOrders : xHl7TranslatorBase
{
    public QuaritoCureMdOrders( xModule module_, xParamDictionary params_, IPluginActivator activator_ )
      : base( module_, params_, activator_ )
    {
    }

    protected override void InitializeHl7Translator()
    {
      // Timestamps are written with four fractional-second digits followed by a time-zone offset.
      m_xHL7Impl.SetDateTimeFormat( "yyyyMMddHHmmss.ffffzzzz" );

      // The second argument is the default, so race translation stays off unless the parameter
      // turns it on.
      if ( m_params.ParamBool( "xlate_race", "false") )
      {
        m_mapRace = new xParamDictionary()
        {
          { "2054-5", "AA" },
          { "2106-3", "CA"},
          { "1002-5", "NA" },
          { "2131-1",  "O" },
          { "2028-9", "AS"},
          { "2076-8", "PI"}
        };
        //  USCDI RACE (2054-5 = AA, 2106-3 = CA, 1002-5= NA, 2131-1= O, 2028-9= AS, 2076-8 = PI)
      }

      if ( m_params.ParamBool( "xlate_relationship", "false") )
      {
        m_mapRelationship = new xParamDictionary()
        {
          { "1", "SEL" }, // SEL = Self, 
          { "2", "SPO" }, // SPO = Spouse, 
          { "3", "CHD"}, // CHD = Child, 
          { "4", "OTH" }     // OTH= Other	
        };
      }

      // MALE=M, FEMALE=F, UNKNOWN=U
      if ( m_params.ParamBool( "xlate_sex", "false") )
      {
        m_mapSex = new xParamDictionary()
        {
          { "MALE", "M"},
          { "FEMALE", "F"},
          { "UNKNOWN", "U"}
        };
      }

      // Asap=A,  Callback=C,  Preop=P,  AsNeeded=PRN, Normal=R,  Stat=S,  CriticalTiming=T
      if ( m_params.ParamBool( "xlate_priority", "true") )
      {
        // Unlike the other three maps, priority defaults to on and is built unless the parameter
        // is set false.
        m_mapPriority = new xParamDictionary()
        {
          { "Asap", "A" },
          { "Callback", "C"},
          { "Preop", "P"},
          { "AsNeeded", "PRN"},
          { "Normal", "R"},
          { "Stat", "S"},
          { "CriticalTiming", "T"}
        };
      }
    }

    /// <summary>
    /// Reports this module as an interface device, reusing its uid, name and description.
    /// </summary>
    protected override xmDeviceInfoAvailable ProcessDeviceInfoReq( xmDeviceInfoReq xm_ )
    {
      xmDeviceInfoAvailable xmi = new xmDeviceInfoAvailable( ModuleUid );
      xmi.DevInfo = new prineTia.Framework.DeviceInfo()
      {
        DeviceUid = this.ModuleUid,
        DeviceType = kvDeviceType.dtInterface,
        DeviceName = this.ModuleName,
        DeviceDesc = this.m_module.description
      };

      return xmi;
    }

    /// <summary>
    /// No derived processing happens here; the entry's existing storage is handed back as is.
    /// </summary>
    protected override xHL7Storage ProcessDeviceQueDerived( xHL7LogEntry msg_ ) => msg_.Storage;
}
