/*
 * Adapts ASTM messages between this program's routed buffer and an instrument. Outgoing device
 * messages have the first patient's name merged into the last-name field, and several patient and
 * order fields cleared; the specimen type is set to "Urine". Host queries are answered from
 * m_RoutedMsgBuffer, either for one specimen id or for "ALL". Each reply's header gets sender,
 * receiver and version from m_params and termination code "F"; if nothing is queued, a bare header
 * with code "I" is queued instead. Results either get their specimen ids replaced by the
 * instrument's id, or, when that id is missing, may have their first result value overwritten.
 */
using System;
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.VTwin
{
  public class VTwin : xAstmTranslatorBase
  {
    public VTwin( xModule module_, xParamDictionary params_, prineTia.Framework.IPluginActivator activator_ )
      : base( module_, params_, activator_ )
    {
    }

    /// <summary>
    /// Parameter keys read in ProcessQuery to fill the reply header: H51 and H52 fill f05_SenderId,
    /// H101 and H102 fill the two components of f10_ReceiverID, and H9 and H13 fill f09 and f13.
    /// </summary>
    public class eHeaderFields
    {
      public static string H51 = "H5.1";
      public static string H52 = "H5.2";

      public static string H9 = "H9"; // '2.2'
      public static string H101 = "H10.1";
      public static string H102 = "H10.2";

      public static string H13 = "H13"; // 'LIS2-A'
    }

    public class eResultFields
    {
      /// <summary>
      /// Parameter key read in ProcessResult; it is read with "false" as the fallback.
      /// </summary>
      public static string use_abs = "use_abs";
    }

    protected override void InitializeAstmTranslator()
    {
    }

    protected override void ProcessDeviceQueDerived( xAstmQueueEntry msg_ )
    {
      xAstmStorage storage = msg_.Storage;
      // With no patient the message goes on unchanged; the edits below only touch the first
      // patient and that patient's first order.
      if ( storage.Header.Patients.Count == 0 )
      {
        return;
      }

      // First name, a space, then last name, passed to Trunicate with 20. For example "Anna" and
      // "Smith" give "Anna Smith", 10 characters. The result is stored as the last name and the
      // other name parts are emptied.
      string name_str = prineTia.Framework.StringExtensions.Trunicate( storage.Header.Patients[0].f06_Patient.c02_FirstName + " " + storage.Header.Patients[0].f06_Patient.c01_LastName, 20 );
      storage.Header.Patients[0].f06_Patient.c01_LastName = name_str;
      storage.Header.Patients[0].f06_Patient.c02_FirstName = string.Empty;
      storage.Header.Patients[0].f06_Patient.c03_Initial = string.Empty;
      storage.Header.Patients[0].f06_Patient.c04_Suffix = string.Empty;

      storage.Header.Patients[0].f14_Physicians.Clear();
      storage.Header.Patients[0].f15_VisitId = string.Empty;
      storage.Header.Patients[0].f26_Location = string.Empty;
      storage.Header.Patients[0].f36x_PatientType = string.Empty;

      storage.Header.Patients[0].Orders[0].f07_RequestedOrderedTimestamp = DateTime.MinValue;
      storage.Header.Patients[0].Orders[0].f08_SpecimenCollectionTimestamp = DateTime.MinValue;
      storage.Header.Patients[0].Orders[0].f09_CollectionEndTimestamp = DateTime.MinValue;
      storage.Header.Patients[0].Orders[0].f17_OrderingPhysician.Clear();
      storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType = "Urine";

      storage.Header.Patients[0].Orders[0].f26_RecordType = "O";

      storage.Header.TrimBlankFields = false;
    }

    protected override void ProcessQuery( xAstmQuery query_ )
    {
      bool order_queued_b = false;

      // The comparison ignores case, so "all", "All" and "ALL" all take this branch.
      if ( query_.f03_StartingRangeId.c02_SpecimenId.ToUpper() == "ALL" )
      {
        // Headers are edited on what Clone returns, not on the entries taken from
        // m_RoutedMsgBuffer.
        List<xAstmQueueEntry> queue_list_o = xAstmUtil.makeQueueList( m_RoutedMsgBuffer ).ConvertAll( e => e.Clone() );

        foreach ( xAstmQueueEntry item_o in queue_list_o )
        {
          // Sender id is rebuilt from scratch: H5.1 and then H5.2 are added only when non-blank,
          // so blank parameters give a shorter list.
          item_o.Storage.Header.f05_SenderId.Clear();
          if ( !string.IsNullOrWhiteSpace( m_params.ParamString( eHeaderFields.H51, "xLab" ) ) )
            item_o.Storage.Header.f05_SenderId.Add( m_params.ParamString( eHeaderFields.H51, "" ) );
          if ( !string.IsNullOrWhiteSpace( m_params.ParamString( eHeaderFields.H52, "" ) ) )
            item_o.Storage.Header.f05_SenderId.Add( m_params.ParamString( eHeaderFields.H52, "" ) );
          item_o.Storage.Header.f09_SenderCharacteristics = m_params.ParamString( eHeaderFields.H9, "2.2" );
          if ( !string.IsNullOrWhiteSpace( m_params.ParamString( eHeaderFields.H101, "" ) ) )
            item_o.Storage.Header.f10_ReceiverID.c01_c1 = m_params.ParamString( eHeaderFields.H101, "VIVAE" );
          if ( !string.IsNullOrWhiteSpace( m_params.ParamString( eHeaderFields.H102, "" ) ) )
            item_o.Storage.Header.f10_ReceiverID.c02_c2 = m_params.ParamString( eHeaderFields.H102, "" );
          item_o.Storage.Header.f13_Version = m_params.ParamString( eHeaderFields.H13, "LIS2-A" );

          item_o.Storage.Terminator.f03_TerminationCode = "F";

          m_DeviceMsgQue.Add( item_o );
          // One queued entry is enough to skip the "I" reply below; an empty buffer leaves this
          // false.
          order_queued_b = true;
        }
      }
      else
      {
        // The null-conditional Clone yields null when makeQueue finds nothing, which leaves
        // order_queued_b false.
        xAstmQueueEntry item_o = xAstmUtil.makeQueue( query_.f03_StartingRangeId.c02_SpecimenId, m_RoutedMsgBuffer )?.Clone();
        if ( item_o != null )
        {
          item_o.Storage.Header.f05_SenderId.Clear();
          if ( !string.IsNullOrWhiteSpace( m_params.ParamString( eHeaderFields.H51, "" ) ) )
            item_o.Storage.Header.f05_SenderId.Add( m_params.ParamString( eHeaderFields.H51, "" ) );
          if ( !string.IsNullOrWhiteSpace( m_params.ParamString( eHeaderFields.H52, "" ) ) )
            item_o.Storage.Header.f05_SenderId.Add( m_params.ParamString( eHeaderFields.H52, "" ) );
          item_o.Storage.Header.f09_SenderCharacteristics = m_params.ParamString( eHeaderFields.H9, "2.2" );
          if ( !string.IsNullOrWhiteSpace( m_params.ParamString( eHeaderFields.H101, "" ) ) )
            item_o.Storage.Header.f10_ReceiverID.c01_c1 = m_params.ParamString( eHeaderFields.H101, "" );
          if ( !string.IsNullOrWhiteSpace( m_params.ParamString( eHeaderFields.H102, "" ) ) )
            item_o.Storage.Header.f10_ReceiverID.c02_c2 = m_params.ParamString( eHeaderFields.H102, "" );
          item_o.Storage.Header.f13_Version = m_params.ParamString( eHeaderFields.H13, "LIS2-A" );

          item_o.Storage.Terminator.f03_TerminationCode = "F";

          m_DeviceMsgQue.Add( item_o );
          order_queued_b = true;
        }
      }
      // Reached when no routed message matched. An empty storage is queued with termination code
      // "I", MessageUid Guid.Empty and the order container type.
      if ( !order_queued_b )
      {
        xAstmStorage storage_o = new xAstmStorage();
        if ( !string.IsNullOrWhiteSpace( m_params.ParamString( eHeaderFields.H51, "" ) ) )
        storage_o.Header.f05_SenderId.Add( m_params.ParamString( eHeaderFields.H51, "" ) );
        storage_o.Header.f09_SenderCharacteristics = m_params.ParamString( eHeaderFields.H9, "2.2" );
        if ( !string.IsNullOrWhiteSpace( m_params.ParamString( eHeaderFields.H101, "" ) ) )
          storage_o.Header.f10_ReceiverID.c01_c1 = m_params.ParamString( eHeaderFields.H101, "" );
        if ( !string.IsNullOrWhiteSpace( m_params.ParamString( eHeaderFields.H102, "" ) ) )
          storage_o.Header.f10_ReceiverID.c02_c2 = m_params.ParamString( eHeaderFields.H102, "" );
        storage_o.Header.f13_Version = m_params.ParamString( eHeaderFields.H13, "LIS2-A" );

        storage_o.Terminator.f03_TerminationCode = "I";

        xAstmQueueEntry item_o = new xAstmQueueEntry();
        item_o.MessageUid = Guid.Empty;
        item_o.ContainerXwmType = typeof( xwmOrder ).AssemblyQualifiedName;
        item_o.Storage = storage_o;
        m_DeviceMsgQue.Add( item_o );
      }

    }

    Guid m_LastMessage = Guid.Empty;

    protected override xAstmStorage ProcessResult( xAstmStorage storage_ )
    {
      // A missing or blank first instrument specimen id takes this branch; otherwise the id
      // replaces the order's specimen ids below.
      if (
        ( storage_.Header.Patients[0].Orders[0].f04_InstumentSpecimenIds.Count == 0 )
        || string.IsNullOrWhiteSpace( storage_.Header.Patients[0].Orders[0].f04_InstumentSpecimenIds[0] ) )
      {
        // With use_abs false, every result with at least two values has value 0 overwritten by
        // value 1. For example ["A","B"] becomes ["B","B"]; results with one value are left as
        // they are.
        if ( !m_params.ParamBool( eResultFields.use_abs, "false" ) )
        {
          foreach ( var item_o in storage_.Header.Patients[0].Orders )
          {
            foreach ( var result_o in item_o.Results )
            {
              if ( result_o.f04_ResulValues.Count > 1 )
              {
                result_o.f04_ResulValues[0] = result_o.f04_ResulValues[1];
              }
            }
          }
        }
        return storage_;

      }
      // Replaces all of the first order's specimen ids with the single instrument id. For example
      // instrument id "123" leaves f03_SpecimenIds as ["123"].
      storage_.Header.Patients[0].Orders[0].f03_SpecimenIds.Clear();
      storage_.Header.Patients[0].Orders[0].f03_SpecimenIds.Add( storage_.Header.Patients[0].Orders[0].f04_InstumentSpecimenIds[0] );
      return storage_;
    }
  }
}
