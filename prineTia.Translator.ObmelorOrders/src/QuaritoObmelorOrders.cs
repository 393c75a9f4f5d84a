/*
 * Configures and applies an HL7 translation for a radiology device. Initialization sets the
 * message date format and builds the race, relationship and sex code maps, each only when its
 * parameter is true. TranslateStorage rewrites fields of the first patient in each stored message.
 * ProcessDeviceQueDerived passes the message storage through unchanged.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.ObmelorOrders
{

public class QuaritoObmelorOrders : xHl7TranslatorBase
{
    public QuaritoObmelorOrders( xModule module_, xParamDictionary params_, IPluginActivator activator_ ) : base( module_, params_, activator_ )
    {
    }
    protected override void InitializeHl7Translator()
    {
        m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");

        if(m_params.ParamBool("xlate_race", "true"))
        {
            m_mapRace=new xParamDictionary
            {
                { "B", "AA" },
                { "C", "CA" },
                { "H", "H" },
                { "I", "NA" },
                { "O", "O" },
                { "A", "AS" },
                { "X", "U" }
            };
        }
        if(m_params.ParamBool("xlate_relationship", "true"))
        {
            m_mapRelationship=new xParamDictionary
            {
                { "1", "SEL" },
                { "2", "SPO" },
                { "5", "OTH" }
            };
        }
        if(m_params.ParamBool("xlate_sex", "true"))
        {
            m_mapSex=new xParamDictionary
            {
                { "2", "M" },
                { "1", "F" },
                { "0", "U" }
            };
        }
    }
    protected override xmDeviceInfoAvailable ProcessDeviceInfoReq( xmDeviceInfoReq xm_ )
    {
        xmDeviceInfoAvailable xm=new xmDeviceInfoAvailable(ModuleUid);
        xm.DevInfo=new DeviceInfo
        {
            DeviceUid=ModuleUid,
            DeviceType=kvDeviceType.RADIOLOGY,
            DeviceName=ModuleName,
            DeviceDesc=m_module.description
        };

        return( xm );
    }

    protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
    {
        try
        {
            storage_.Header.Patients[0].f02_PatientIdExternal=storage_.Header.Patients[0].f03_PatientIdInternal;
            // Cleared first so that a blank point-of-care code leaves an empty namespace rather
            // than the incoming value.
            storage_.Header.f04_SendingFacility.NameSpaceID=string.Empty;
            string locationCode = storage_.Header.Patients[0].PV1.f03_PatientLocation.c01_PointOfCare;
            if (!string.IsNullOrWhiteSpace(locationCode))
            {
                // The namespace becomes the text before the first 'D'. For example, "12D3" gives
                // "12", and a code with no 'D' is kept whole.
                string[] codeParts = locationCode.Split(new[] { 'D' });
                if (codeParts.Length >= 1)
                {
                    storage_.Header.f04_SendingFacility.NameSpaceID = codeParts[0];
                }
            }
            foreach (xHL7Insurance insurance in storage_.Header.Patients[0].INX)
            {
                // Keeps only the first component of the carrier code. For example, with '^' as the
                // delimiter, "ABC^X" becomes "ABC".
                insurance.f03_CarrierCode = insurance.f03_CarrierCode.Split(new[] {storage_.ComponentDelimiter})[0];
            }

            return( storage_ );
        }
        catch( Exception )
        {
            m_log.Error( "Malformed HL7 Message or Missing Segment" );
            return( storage_ );
        }
    }

    protected override xHL7Storage ProcessDeviceQueDerived(xHL7LogEntry msg_)
    {
        return (msg_.Storage);
    }

}

}
