/*
 * Translates ASTM traffic for an instrument in both directions. Outgoing order messages are
 * reshaped in place: names are packed into shorter fields, unused fields are cleared and the
 * specimen type is turned back into a numeric code. A host query queues either every routed
 * message or one looked-up specimen, or else a terminator-only "no data" reply. Incoming results
 * from all patients and orders are flattened into a clone that holds only selected fields.
 */
using System;
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.Indiko {
  public class Indiko : xAstmTranslatorBase {
    public Indiko( xModule module_, xParamDictionary params_, IPluginActivator activator_ )
      : base( module_, params_, activator_ ) {
      }

    protected override void InitializeAstmTranslator( ) {
      // The numeric-code table is built only when the "xlate_sampletype" parameter is true, and it
      // defaults to true when the parameter is absent.
      if ( m_params.ParamBool( "xlate_sampletype", "true" ) )
        m_mapSampleType = new xParamDictionary {
        { "1", "SRM" }, { "2", "PLA" }, { "3", "URN" }, { "4", "CSF" }, { "5", "ORL" }, { "6", "BLD" },
        { "7", "BLD" }, { "8", "OTH" }
      };
      }

    protected override void ProcessDeviceQueDerived( xAstmQueueEntry msg_ ) {

      msg_.Storage.Header.f12_ProcessingID = "P";
      // Assumes at least one patient and at least one physician. For "Doe" and "Jane" this gives
      // "Doe, Jane", cut to 24 characters.
      string patientName = msg_.Storage.Header.Patients[0].f06_Patient.c01_LastName + ", " + msg_.Storage.Header.Patients[0].f06_Patient.c02_FirstName;
      patientName = patientName.Trunicate( 24 );
      // The physician name must be read here, because further down the physician list is replaced
      // with an empty one.
      string phyName = msg_.Storage.Header.Patients[0].f14_Physicians[0].c02_LastName + "," + msg_.Storage.Header.Patients[0].f14_Physicians[0].c03_FirstName;
      phyName = phyName.Trunicate( 24 );

      msg_.Storage.Header.Patients[0].f06_Patient.c01_LastName = patientName;
      msg_.Storage.Header.Patients[0].f03_PracticeId = msg_.Storage.Header.Patients[0].f04_LabId;
      msg_.Storage.Header.Patients[0].f04_LabId = string.Empty;
      msg_.Storage.Header.Patients[0].f26_Location = phyName;                                    // the physician name is carried in the location field
      msg_.Storage.Header.Patients[0].f05_SSN = string.Empty;
      msg_.Storage.Header.Patients[0].f07_MothersMaidenName = string.Empty;
      msg_.Storage.Header.Patients[0].f14_Physicians = new xAstmSerializableList<xAstmPhysicianInfo>( );
      msg_.Storage.Header.Patients[0].TrimBlankFields = true;
      msg_.Storage.Header.Patients[0].f15_VisitId = string.Empty;
      msg_.Storage.Header.Patients[0].f35_DoseCat = string.Empty;
      msg_.Storage.Header.Patients[0].f36x_PatientType = string.Empty;

      msg_.Storage.Header.Patients[0].FormatDateTime_f08 = "yyyyMMdd";

      msg_.Storage.Header.Patients[0].Orders[0].f04_InstumentSpecimenIds = new List<string>( );
      msg_.Storage.Header.Patients[0].Orders[0].f12_ActionCode = "N";

      // reset the sample type
      bool mapped = false;
      // This is a reverse lookup from a text type to its numeric key, and the first match ends the
      // loop. "BLD" sits under both "6" and "7", so only one of those keys is ever written.
      foreach ( KeyValuePair<string, string> pair in m_mapSampleType ) {
        if ( pair.Value == msg_.Storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType ) {
          msg_.Storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType = pair.Key;
          mapped = true;
          break;
          }
        }
      if ( !mapped )
        msg_.Storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType = "8";  // set to Other as we don't throw alert exceptions here

      // Replaces the existing first ordering physician with a fresh one tied to the same storage,
      // so that slot must already exist.
      msg_.Storage.Header.Patients[0].Orders[0].f17_OrderingPhysician[0] = new xAstmPhysicianInfo( msg_.Storage );
      msg_.Storage.Header.Patients[0].Orders[0].f26_RecordType = "Q";
      msg_.Storage.Header.Patients[0].Orders[0].f07_RequestedOrderedTimestamp = DateTime.MinValue;
      msg_.Storage.Header.Patients[0].Orders[0].f09_CollectionEndTimestamp = DateTime.MinValue;

      msg_.Storage.Terminator.f03_TerminationCode = "N";

      m_log.Debug4( "Message Sent:\n" + AstmToString( msg_.Storage ) );
      return;
      }

    protected override void ProcessQuery( xAstmQuery query_ ) { // for the "ALL" range Id the entire list of messages currently in the
                                                                //  routed message buffer is queued; otherwise the single requested Id
                                                                //  is looked up and queued.

      bool foundItem = false;
      // The compare ignores case, so "all" and "All" also queue the whole buffer.
      if ( query_.f03_StartingRangeId.c02_SpecimenId.ToUpper( ) == "ALL" ) {
        List<xAstmQueueEntry> qList = m_RoutedMsgBuffer.makeQueueList( );
        foreach ( xAstmQueueEntry entry in qList ) {
          m_DeviceMsgQue.Add( entry );
          foundItem = true;
          }
        }
      else {
        xAstmQueueEntry entry = xAstmUtil.makeQueue( query_.f03_StartingRangeId.c02_SpecimenId, m_RoutedMsgBuffer );
        if ( entry != null ) {
          m_DeviceMsgQue.Add( entry );
          foundItem = true;
          }
        }

      // When nothing was queued, the device still gets a reply: a bare storage whose terminator
      // code "I" signals no data, with an empty message id.
      if ( !foundItem ) {
        // Notify that we we can't complete a query
        xAstmStorage storage = new xAstmStorage( );
        storage.Terminator.f03_TerminationCode = "I";  // No results,  data not found

        xAstmQueueEntry entry = new xAstmQueueEntry { MessageUid = Guid.Empty, ContainerXwmType = typeof( xwmOrder ).AssemblyQualifiedName, Storage = storage };

        this.m_DeviceMsgQue.Add( entry );
        }
      }


    protected override xAstmStorage ProcessResult( xAstmStorage storage_ ) {
      xAstmStorage RetMsg = null;
      try {
        // With no patient there is no first order to gather results under, so the message is
        // rejected here.
        if ( storage_.Header.Patients.Count == 0 ) {
          m_log.Error( "ASTM Message received with no Patient Segment" );
          return null;
          }
        RetMsg = storage_.Clone( );
        // All results from every patient and order are gathered under the first order of the first
        // patient in the clone, whose orders all start empty.
        RetMsg.Header.Patients.ForEach( p => p.Orders.ForEach( o => o.Results = new List<xAstmResult>( ) ) );

        // With two patients, each holding one order of three results, the clone ends up with six
        // results under its first patient's first order.
        foreach ( xAstmPatient pat in storage_.Header.Patients ) {
          foreach ( xAstmOrder ord in pat.Orders ) {
            foreach ( xAstmResult res in ord.Results ) {
              // Only sequence number, test ids, values and units are carried over, and other
              // result fields are left at their defaults.
              xAstmResult modres = new xAstmResult( RetMsg ) {
                f02_SequenceNr = res.f02_SequenceNr,
                f03_TestIds = res.f03_TestIds,
                f04_ResulValues = res.f04_ResulValues,
                f05_Units = res.f05_Units
                };
              // Only the first abnormal flag is read, and only "L", "N" or "H" is copied, so any
              // other flag is dropped. An empty flag list throws, and the catch below then returns
              // null.
              switch ( res.f07_ResultAbnormal[0] ) {
                case "L":
                  modres.f07_ResultAbnormal.Add( "L" );
                  break;
                case "N":
                  modres.f07_ResultAbnormal.Add( "N" );
                  break;
                case "H":
                  modres.f07_ResultAbnormal.Add( "H" );
                  break;
                default:
                  break;
                }
              RetMsg.Header.Patients[0].Orders[0].Results.Add( modres );
              }
            }
          }
        }
      catch ( Exception ex ) {
        // Any failure, such as a clone with no orders, drops the whole message by returning null.
        m_log.Error( "Exception: " + ex.Message );
        RetMsg = null;
        }
      return RetMsg;
      }
    }
  }
