/*
 * Talks to a Dimension analyser: a timer sends STX as a poll, and a line-state machine gathers
 * incoming bytes from STX to ETX, checks the two-hex-digit checksum, answers ACK or NAK and
 * decodes the frame by its command letter. Orders routed from the framework are deserialized as
 * ASTM and kept in a disk-backed list. A query for a specimen id is answered with a D frame, and
 * the entry waits in vmMsg until the accept or reject reply reports its status and removes it.
 * Result frames become ASTM storage posted to the data server, and messages reach HandleMessage
 * overloads through dynamic dispatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Translator.Dimension
{
    /// <summary>
    /// InitializeTranslator passes this object as both the translator and the callback, so m_trans
    /// and m_cb point back to the same instance.
    /// </summary>
    public class QuaritoDimension : xTranslatorBase,
                                  IDimensionCallBack
    {
        private IDimensionCallBack m_cb;
        private xTranslatorBase m_trans;

        /// <summary>
        /// Its four timeout events drive the polling cycle; the handlers are attached in Initialize
        /// and detached in DestroyTranslator.
        /// </summary>
        public EnvoyTimerBox m_TimerBox;
        /// <summary>
        /// Frame being assembled from analyser bytes, starting at STX. It is replaced at each new
        /// STX and read by MessageHandler and Deserialize once ETX arrives.
        /// </summary>
        PacketBuffer m_pb;
        private SyncList<PacketBuffer> m_FramesFromDevice;
        private SyncList<PacketBuffer> m_FramesToDevice;

        /// <summary>
        /// Idle waits for STX; Receive appends chunks until one holds ETX; AckIn follows a host STX
        /// poll or a host reply and waits for ACK or a new frame.
        /// </summary>
        private volatile eDimensionLineStatus m_DimensionLineState;
        private volatile eDimensionHostStatus m_DimensionHostStatus;

        /// <summary>
        /// Command letters, read from the second byte of each frame in Deserialize.
        /// </summary>
        private class eCmd
        {
            ///<summary>CLASS: Polls the Dimension Analyser</summary>
            public const char ePoll = 'P';
            ///<summary>CLASS:Sends Accept or Rejection Notification</summary>
            public const char eRequestAccept = 'M';
            ///<summary>CLASS:Sends Query Workly List</summary>
            public const char eQuery = 'I';
            ///<summary>CLASS:Sends Result to LIS</summary>
            public const char eResult = 'R';
            ///<summary>CLASS:Calibration Data</summary>
            public const char eCalibration = 'C';
        }

        /// <summary>
        /// Maps the rejection code in the analyser's M reply to the text of the failed status; it
        /// is filled in the constructor with codes 1 to 9.
        /// </summary>
        private xParamDictionary reasons;

        public PacketBuffer Buffer;

        /// <summary>
        /// Orders received from the framework are persisted to the module's queue file and reloaded
        /// in InitializeTranslator. Queries search this list, and the analyser's accept or reject
        /// reply removes an entry from it.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;

        private SyncList<DimensionQueEntry> m_ToDeviceMsgQue;


        /// <summary>
        /// Set to Guid.Empty only in InitializeTranslator and on a Connecting transport error;
        /// ToDeviceQueProc reads it.
        /// </summary>
        private VarMutex<Guid> vmGuid;
        /// <summary>
        /// The queue entry whose D frame was sent last. OnCompleteMessageSent reports its status
        /// and clears it when the analyser's M reply arrives.
        /// </summary>
        private VarMutex<xAstmQueueEntry> vmMsg; 
        /// <summary>
        /// Handle of the opened connector resource, or Guid.Empty while closed. Every send gets it
        /// through ProvideResourceUid.
        /// </summary>
        private Guid m_ResourceUid;

        /// <summary>
        /// Marks the link Activating and asks the connector to open the resource; the
        /// xmResourceOpen reply completes the connection.
        /// </summary>
        private void ConnectToResource()
        {
            LinkState = eLinkState.Activating;
            m_Connector.Post( new xmOpenResource( ModuleUid ) );
        }

        /// <summary>
        /// Completes ConnectToResource: it stores the resource handle and starts the ReportRequest
        /// timer, which begins the polling cycle.
        /// </summary>
        private void HandleMessage( xmResourceOpen xm_ )
        {
            m_log.Debug4( "Connected" );

            m_ResourceUid = xm_.ResourceUid;

            LinkState = eLinkState.Active;
            m_TimerBox.StartTimer( eEnvoyTimer.ReportRequest );
        }

        /// <summary>
        /// Clears the handle, so later sends carry Guid.Empty. No reconnect is started here, unlike
        /// on a Disconnected transport error.
        /// </summary>
        private void HandleMessage( xmResourceClosed xm_ )
        {
            m_log.Debug4( "Disconnected" );

            m_ResourceUid = Guid.Empty;

            LinkState = eLinkState.Idle;
        }

        private void HandleMessage( xmDataAvailable xm_ )
        {
            HandleNewData( xm_.Data );
        }

        /// <summary>
        /// A Connecting failure only resets state, and a Disconnected error reconnects at once.
        /// Other transport errors are dropped, and non-transport errors are forwarded to the
        /// parent.
        /// </summary>
        private void HandleMessage( xmError xm_ )
        {
            if( xm_ is xmTransportError )
            {
                xmTransportError xmTransError = xm_ as xmTransportError;

                switch( xmTransError.TransportError )
                {
                    case eTransportError.Connecting:
                        LinkState = eLinkState.Idle;
                        vmGuid.Value = Guid.Empty;
                        break;
                    case eTransportError.Disconnected:
                        LinkState = eLinkState.Idle;

                        ConnectToResource();
                        return;
                }
            }
            else
            {
                PostToParent( xm_ );
            }
        }


        public eDimensionLineStatus DimensionLineState
        {
            get { return m_DimensionLineState; }
            set
            {
                m_DimensionLineState = value;
                m_log.Debug2( "DimensionLineState transition: " + m_DimensionLineState );
            }
        }

        public eDimensionHostStatus DimensionHostStatus
        {
            get { return m_DimensionHostStatus; }
            set
            {
                m_DimensionHostStatus = value;
                m_log.Debug2( $"DimensionHostStatus transition: {m_DimensionHostStatus}" );
            }
        }



        /// <summary>
        /// Must run before the first timer fires. It wires the four timeout handlers, sets
        /// polling_period from the parameters (default 30), initializes the timer box and starts
        /// the line at Idle.
        /// </summary>
        private void Initialize( xTranslatorBase translator_, IDimensionCallBack cb_, xParamDictionary params_ )
        {
            m_cb = cb_;
            m_trans = translator_;

            m_TimerBox.ReportRequestTimeOut += Handle_ReportRequestTimeout;
            m_TimerBox.Wait4AckTimeOut += Handle_Wait4AckTimeOut;
            m_TimerBox.Wait4ResponseTimeOut += Handle_Wait4ResponseTimeOut;
            m_TimerBox.Wait4ReportTimeOut += Handle_Wait4ReportTimeOut;
            m_TimerBox.polling_period = params_.ParamInt( "polling_period", "30" );
            m_TimerBox.Init();

            DimensionLineState = eDimensionLineStatus.Idle;
        }

        #region IDimensionCallBack Members

        /// <summary>
        /// Called from Deserialize when the analyser's M reply arrives. It reports Failed with the
        /// reason text or Succeeded, removes the entry from the disk-backed list and clears vmMsg.
        /// An entry with an empty MessageUid is cleared without a status.
        /// </summary>
        void IDimensionCallBack.OnCompleteMessageSent( bool fHasError, string err )
        {
            if( vmMsg.Value != null )
            {
                if( vmMsg.Value.MessageUid != Guid.Empty )
                {
                    if( fHasError )
                    {
                        SendStatusMessage( vmMsg.Value.MessageUid, kvStatusCode.Failed, err );
                    }
                    else
                    {
                        SendStatusMessage( vmMsg.Value.MessageUid, kvStatusCode.Succeeded, err );
                    }

                    m_RoutedMsgBuffer.Remove( vmMsg.Value );
                }

                vmMsg.Value = null;
            }


        }

        Guid IDimensionCallBack.ProvideResourceUid()
        {
            return m_ResourceUid;
        }

        #endregion

        #region IDimensionCallBack Members


        void IDimensionCallBack.OnCompleteMessage( PacketBuffer pb_ )
        {
        }

        #endregion

        /// <summary>
        /// A frame may be split over several chunks, so ETX is searched for in each new chunk, and
        /// only then is the gathered frame handled. Bytes before STX are dropped. Example: chunks
        /// "STX P FS" and "1 FS ... ETX" leave the whole frame in m_pb and call MessageHandler
        /// once.
        /// </summary>
        public void HandleNewData( PacketBuffer pb_ )
        {
            m_log.Debug4( "Received From Dimension: " + pb_.GetRangeCopyAsString( 0, pb_.Length ) );

            switch( DimensionLineState )
            {
                case eDimensionLineStatus.Idle:
                    // In Idle, a chunk without STX is ignored.
                    var sptx = pb_.GetPatternPosition( (byte)eAstmControlChar.STX );
                    if( sptx == -1 )
                    {
                        return;
                    }
                    else
                    {
                        // Build a message
                        m_pb = new PacketBuffer();
                        m_pb.Write( pb_, sptx, pb_.Length - sptx );

                        DimensionLineState = eDimensionLineStatus.Receive;

                        if( pb_.GetPatternPosition( (byte)eAstmControlChar.ETX ) > -1 )
                        {
                            MessageHandler();
                        }
                    }
                    break;

                case eDimensionLineStatus.Receive:
                    m_pb.Write( pb_, 0, pb_.Length );
                    DimensionLineState = eDimensionLineStatus.Receive;
                    if( pb_.GetPatternPosition( (byte)eAstmControlChar.ETX ) > -1 )
                    {
                        MessageHandler();
                    }
                    break;

                // A bare ACK returns the line to Idle, and a chunk with STX starts a new frame.
                // Any other chunk leaves the line in AckIn until the Wait4Ack timeout fires.
                case eDimensionLineStatus.AckIn:
                    var stx = pb_.GetPatternPosition( (byte)eAstmControlChar.STX );
                    if( stx == -1 )
                    {
                        if( pb_.GetPatternPosition( (byte)eAstmControlChar.ACK ) != -1 )
                        {
                            DimensionLineState = eDimensionLineStatus.Idle;
                        }
                    }
                    else
                    {
                        m_pb = new PacketBuffer();
                        m_pb.Write( pb_, stx, pb_.Length - stx );
                        DimensionLineState = eDimensionLineStatus.Receive;

                        if( pb_.GetPatternPosition( (byte)eAstmControlChar.ETX ) > -1 )
                        {
                            MessageHandler();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Each timeout handler abandons the exchange by returning to Idle and restarting
        /// ReportRequest, so polling resumes whichever wait failed.
        /// </summary>
        public void Handle_Wait4ResponseTimeOut( object sender, EventArgs e )
        {
            m_log.Error( "No Checksum Acknowledgment Received after 5 seconds" );

            DimensionLineState = eDimensionLineStatus.Idle;
            m_TimerBox.StartTimer( eEnvoyTimer.ReportRequest );
        }

        public void Handle_Wait4ReportTimeOut( object sender, EventArgs e )
        {
            m_log.Error( "No Report Sent after 10 seconds:" );

            DimensionLineState = eDimensionLineStatus.Idle;
            m_TimerBox.StartTimer( eEnvoyTimer.ReportRequest );
        }

        public void Handle_Wait4AckTimeOut( object sender, EventArgs e )
        {
            m_log.Debug( "Ack Receive Timeout" );

            DimensionLineState = eDimensionLineStatus.Idle;
            m_TimerBox.StartTimer( eEnvoyTimer.ReportRequest );
        }

        /// <summary>
        /// Starts one poll. AckIn is set before STX is sent so that the reply is read in that
        /// state, then Wait4Ack is started; its timeout returns the line to Idle.
        /// </summary>
        public void Handle_ReportRequestTimeout( object sender, EventArgs e )
        {
            DimensionLineState = eDimensionLineStatus.AckIn;
            SendData( eAstmControlChar.STX );
            m_TimerBox.StartTimer( eEnvoyTimer.Wait4Ack );
        }

        /// <summary>
        /// Assumes m_pb ends with two hex checksum characters followed by ETX. The sum runs from
        /// the byte after STX up to the byte before the checksum, and BitConverter.ToString turns
        /// the single byte into two uppercase hex digits. Example: for STX N FS 6A ETX, 0x4E + 0x1C
        /// = 0x6A, which matches "6A".
        /// </summary>
        private void MessageHandler()
        {
            m_log.Debug3( "Message Received from Dimension" );
            m_log.Debug3( m_pb.GetRangeCopyAsString( 0, m_pb.Length ) );

            string checksum = m_pb.GetRangeCopyAsString( m_pb.Length - 3, 2 );

            string chksumCalc = BitConverter.ToString( new byte[]
                                                       {
                                                       CalculateChecksum8( m_pb, 1,
                                                                           m_pb.Length - 4 )
                                                       } );

            // The state returns to Idle before ACK is sent, so Deserialize can move it to AckIn
            // when it sends a reply.
            if( checksum == chksumCalc )
            {
                DimensionLineState = eDimensionLineStatus.Idle;
                SendData( eAstmControlChar.ACK );
                Deserialize();
            }
            else
            {
                DimensionLineState = eDimensionLineStatus.Idle;
                // With validate_checksum set to anything other than YES (compared
                // case-insensitively), a frame with a bad checksum is still acknowledged and
                // decoded.
                if( m_params.ParamString( "validate_checksum", "YES" )
                    .ToUpper() == "YES" )
                {
                    SendData( eAstmControlChar.NAK );
                }

                else
                {
                    SendData( eAstmControlChar.ACK );
                    Deserialize();
                }
            }
        }


        /// <summary>
        /// Sums count_ bytes from start_ and keeps the low eight bits. Example: bytes 0xFF and 0x02
        /// give 0x101, returned as 0x01. An empty buffer rejects every start_, and a count_ of zero
        /// returns 0.
        /// </summary>
        public byte CalculateChecksum8( PacketBuffer pb_, int start_, int count_ )
        {
            if( start_ < 0 || start_ > pb_.Length - 1 )
            {
                throw new ArgumentOutOfRangeException( "start_ out of range of array dimensions" );
            }
            if( count_ < 0 || start_ + count_ > pb_.Length )
            {
                throw new ArgumentOutOfRangeException( "count_ out of range of array dimensions" );
            }
            var sum = 0;
            for( int i = start_; i < start_ + count_; i++ )
            {
                sum += pb_.RawUnsafeBuffer[ i ];
            }
            return (byte)( sum & 0xFF );
        }

        /// <summary>
        /// Reads one field from m_pb's current position up to FS or ETX. The terminator is consumed
        /// but not returned, so consecutive calls walk the fields in order. An empty field, or the
        /// end of the buffer, gives an empty string.
        /// </summary>
        private string ReadData()
        {
            var sb = new StringBuilder();

            while( !m_pb.AtEndOfStream )
            {
                var c = m_pb.ReadByte();
                if( c == (int)eAstmControlChar.FS || c == (int)eAstmControlChar.ETX )
                {
                    break;
                }
                sb.Append( (char)c );
            }

            return sb.ToString();
        }


        /// <summary>
        /// The string goes through Create, so it may carry &lt;STX&gt;, &lt;ETX&gt; and &lt;FS&gt;
        /// placeholders.
        /// </summary>
        private void SendData( string data_ )
        {
            m_log.Debug3( "Sending to Dimension: " + data_ );
            var df = Create( data_ );
            m_trans.WriteDataToConnector( m_cb.ProvideResourceUid(), df, df.Length, false );
        }

        private void SendData( eAstmControlChar chr_ )
        {
            m_log.Debug4( $"Sending To Dimension: {chr_}" );
            m_trans.WriteDataToConnector( m_cb.ProvideResourceUid(), chr_ );
        }

        /// <summary>
        /// The placeholders are replaced before ASCII encoding; characters outside ASCII become '?'
        /// in the bytes sent.
        /// </summary>
        private byte[] Create( string data_ )
        {
            data_ = data_.Replace( "<FS>", "\u001C" );
            data_ = data_.Replace( "<STX>", "\u0002" );
            data_ = data_.Replace( "<ETX>", "\u0003" );

            return Encoding.ASCII.GetBytes( data_ );
        }

        private void SendDataCk( string s_ )
        {
            m_log.Debug3( "Sending to Dimension: " + s_ );
            m_trans.WriteDataToConnector( m_cb.ProvideResourceUid(), default( Guid ), CreatePb( s_ ) );
        }

        /// <summary>
        /// Unlike the frames built in SendQueryResponse, this adds no STX and puts FS between the
        /// checksum and ETX. The checksum comes from PacketBuffer.CalculateChecksum over the whole
        /// text before that suffix is written.
        /// </summary>
        private PacketBuffer CreatePb( string s_ )
        {
            s_ = s_.Replace( "<FS>", "\u001C" );

            var Txt = Encoding.ASCII.GetBytes( s_ );

            var pb = new PacketBuffer( Txt, false );

            byte PacketChecksum = pb.CalculateChecksum( 0, pb.Length );
            string checksumHex = xAstmUtil.ByteToHexString( PacketChecksum );
            pb.WriteString( checksumHex );
            pb.Write( eAstmControlChar.FS );
            pb.Write( eAstmControlChar.ETX );

            return pb;
        }

        /// <summary>
        /// A frame is STX, the command letter, FS, and then fields separated by FS. The first three
        /// reads consume STX, the command and that FS, so ReadData starts at the first field.
        /// </summary>
        private void Deserialize()
        {
            var results = new xAstmStorage();


            m_pb.ReadByte();
            var command = (char)m_pb.ReadByte();
            m_pb.ReadByte();

            switch( command )
            {
                // Both values of the second field get the same reply. Its checksum is 0x4E ('N') +
                // 0x1C (FS) = 0x6A. The host goes OnLine, and AckIn is set after the send to wait
                // for the analyser's ACK.
                case eCmd.ePoll:
                    {
                        var p1 = ReadData();
                        var p2 = ReadData();
                        var dttime = ReadData();
                        if( p2 == "1" )
                        {
                            SendData( "<STX>N<FS>6A<ETX>" );
                            DimensionHostStatus = eDimensionHostStatus.OnLine;
                            DimensionLineState = eDimensionLineStatus.AckIn;
                        }
                        else
                        {
                            SendData( "<STX>N<FS>6A<ETX>" );
                            DimensionHostStatus = eDimensionHostStatus.OnLine;
                            DimensionLineState = eDimensionLineStatus.AckIn;
                        }
                    }
                    break;

                case eCmd.eQuery:
                    string specimenId = ReadData();
                    bool fFndRslt = false;

                    m_log.Debug( "Processing Instrument Query: " + specimenId );
                    // A matching routed order is answered with one D frame per patient. Without a
                    // match, the same N reply as for a poll is sent.
                    xAstmQueueEntry qe = xAstmUtil.makeQueue( specimenId, m_RoutedMsgBuffer );

                    if( qe != null )
                    {
                        SendQueryResponse( qe );
                        fFndRslt = true;
                    }

                    if( !fFndRslt )
                    {
                        SendData( "<STX>N<FS>6A<ETX>" );
                    }
                    else
                    {
                        return;
                    }
                    break;

                // Results are acknowledged before the upload. The reply's checksum E2 is 0x4D +
                // 0x1C + 0x41 + 0x1C + 0x1C, which sums to exactly 0xE2.
                case eCmd.eResult:
                    results = ParseResult( m_pb );
                    SendData( "<STX>M<FS>A<FS><FS>E2<ETX>" );

                    // The parsed storage is serialized into a blob and sent as an xwmResults wire
                    // message from this engine to the Quarito data server, with an empty namespace
                    // uid as recipient.
                    PacketBuffer wptb = new PacketBuffer();
                    wptb = results.Serialize( wptb );

                    var wm = new xwmResults
                             {
                                 SendingEntityUidType = kvKey.Engine,
                                 SendingEntityUid = ConfigDb.Instance.EngineUid,
                                 RecipientEntityUidType = kvKey.Namespace,
                                 RecipientEntityUid = Guid.Empty,

                                 SourceDeviceUid = ModuleUid,
                                 BlobType = kvKey.BlobAstmStorage,
                                 BinaryBlob = wptb.GetRangeCopy( 0, wptb.Length )
                             };

                    PostToParent( new xmRoutedWireMessage( ModuleUid,
                                                           ConfigDb.Instance.QuaritoDataServerUid,
                                                           wm ) );

                    break;
                        
                // Calibration frames are only acknowledged with the same M/A reply; their fields
                // are not read.
                case eCmd.eCalibration:
                    SendData( "<STX>M<FS>A<FS><FS>E2<ETX>" );
                    break;
                // This is the analyser's answer to a D frame. "A" reports success. Any other
                // status reads a reason code, and only a code listed in reasons triggers the
                // failed status; otherwise vmMsg stays set.
                case eCmd.eRequestAccept:

                    var rqstStatus = ReadData();
                    if( rqstStatus != "A" )
                    {
                        string error = ReadData();
                        if( reasons.ContainsKey( error ) )
                        {
                            m_cb.OnCompleteMessageSent( true, reasons[ error ] );
                        }
                    }
                    else
                    {
                        m_cb.OnCompleteMessageSent( false, "Dimension Accepted the Request" );
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds a D record per patient from the first order's patient, specimen and type fields;
        /// the count and the tests are those of all its orders.
        /// </summary>
        private void SendQueryResponse( xAstmQueueEntry qe_ )
        {
            // Each patient's frame sets vmMsg to the same entry, so the M reply to any one of them
            // completes the whole entry.
            xAstmStorage storage = qe_.Storage;

            foreach( var astmPatient in storage.Header.Patients )
            {
                var m_QueryStorage = new PacketBuffer();
                AddData( m_QueryStorage, eAstmControlChar.STX );

                AddData( m_QueryStorage, 'D' );  // Record Header D
                AddData( m_QueryStorage, '0' );  //Byte 2:3 set too 00
                AddData( m_QueryStorage, '0' );
                AddData( m_QueryStorage, 'A' ); //Byte 4 set to A
                // Needs at least one order with at least one specimen id, because Orders[0] and
                // f03_SpecimenIds[0] are indexed directly.
                AddData( m_QueryStorage,
                         astmPatient.f03_PracticeId.Trunicate( 27 ) ); //0 to 27 Byte used for Patient ID 1
                AddData( m_QueryStorage,
                         astmPatient.Orders[ 0 ].f03_SpecimenIds[ 0 ].Trunicate( 12 ) ); // 0 to 12 Byte used for BARCODE / REF
                var type = astmPatient.Orders[ 0 ].f16_SpecimenDescriptor.c01_SpecimenType; //Specimen type?
                // Types other than the five listed are sent as '1'.
                switch( type )
                {
                    case "BLD":
                        AddData( m_QueryStorage, 'W' ); //BLD = Whole Blood - W Retrieved from LIS/LAS.
                        break;
                    case "SRM":
                        AddData( m_QueryStorage, '1' ); //SRM = Serum - 1 Retrieved from LIS/LAS.
                        break;
                    case "PLA":
                        AddData( m_QueryStorage, '2' ); //PLA = Plama - 2 Retrieved from LIS/LAS.
                        break;
                    case "URN":
                        AddData( m_QueryStorage, '3' ); //URN = Urine - 3 Retrieved from LIS/LAS.
                        break;
                    case "CSF":
                        AddData( m_QueryStorage, '4' ); //CSF = 4 Retrieved from LIS/LAS.
                        break;
                    default:
                        AddData( m_QueryStorage, '1' );
                        break;
                }
                AddData( m_QueryStorage, "" );
                AddData( m_QueryStorage, '0' ); //clear_all_flag
                AddData( m_QueryStorage, '1' ); //there are tests - 1 - qp - quantitative
                AddData( m_QueryStorage, "**" ); //count
                AddData( m_QueryStorage, '1' ); //rack id

                // Test count across all orders; each test code then follows as its own FS-ended
                // field. Example: orders with 2 and 3 tests give "5" followed by five codes.
                AddData( m_QueryStorage, astmPatient.Orders.Sum( o => o.f05_TestIds.Count ).ToString() );

                foreach( var order in astmPatient.Orders )
                {
                    foreach( var t in order.f05_TestIds )
                    {
                        AddData( m_QueryStorage, t.c04_TestCode );
                        String testdrags = t.c04_TestCode.PadRight( 4 );
                            //Test Types 5 to 36 Byte = Test 1 to 6 - 6 single test types which are of use.
                    }
                }

                // Checksum covers the bytes after STX, as in every frame, so it is taken before
                // the hex text and ETX are appended.
                byte PacketChecksum = CalculateChecksum8( m_QueryStorage, 1, m_QueryStorage.Length - 1 );
                string checksumHex = xAstmUtil.ByteToHexString( PacketChecksum );
                AddData( m_QueryStorage, checksumHex, false );
                AddData( m_QueryStorage, eAstmControlChar.ETX ); //END of Line

                // The frame already holds raw control bytes, so Create's placeholder replacement
                // leaves it unchanged.
                string frame = m_QueryStorage.GetRangeCopyAsString( 0, m_QueryStorage.Length );
                m_log.Debug4( "Sending Query Response: " + frame );
                vmMsg.Value = qe_;
                SendData( frame );
            }
        }

        /// <summary>
        /// Each field is followed by FS unless fAddFS is false; the control-character overload
        /// never adds FS.
        /// </summary>
        private PacketBuffer AddData( PacketBuffer pb_, char chr_, bool fAddFS = true )
        {
            pb_.Write( chr_ );
            if( fAddFS )
            {
                pb_.Write( eAstmControlChar.FS );
            }
            return pb_;
        }

        private PacketBuffer AddData( PacketBuffer pb_, string value_, bool fAddFS = true )
        {
            pb_.WriteString( value_ );
            if( fAddFS )
            {
                pb_.Write( eAstmControlChar.FS );
            }
            return pb_;
        }

        private PacketBuffer AddData( PacketBuffer pb_, eAstmControlChar ctl_ )
        {
            pb_.Write( ctl_ );
            return pb_;
        }

        /// <summary>
        /// Reads the result header fields from m_pb in a fixed order: one field, the patient id,
        /// the accession number, three fields, the timestamp, two fields and the result count. Only
        /// the patient id, accession number, timestamp and count go into the storage.
        /// </summary>
        private xAstmStorage ParseResult( PacketBuffer pb_ )
        {
            xAstmStorage storage = new xAstmStorage();
            storage.Header = new xAstmHeader( storage );
            storage.Header.Patients = new List<xAstmPatient>();

            var manf = ReadData();
            var patientId = ReadData();

            var patient = new xAstmPatient( storage ) { f03_PracticeId = patientId };
            storage.Header.Patients.Add( patient );


            //get the accession number from the results header
            var accessionNumber = ReadData();

            var basophils = ReadData();
            var neutrophils = ReadData();
            ReadData();
            var dt = ReadData();

            var ns = ReadData();
            var lymphocytes = ReadData();
            // An empty or non-numeric count makes Convert.ToInt32 throw FormatException.
            int count = Convert.ToInt32( ReadData() );
            int seq = 1;

            // Each result takes four fields: test code, value, units and one skipped field. Every
            // result becomes its own order with sequence 1, 2, 3 and so on, with both specimen id
            // lists set to the accession number and a final ("F") result stamped with the frame's
            // timestamp.
            for( int i = 0; i < count; i++ )
            {
                string record = ReadData();
                string result = ReadData();
                string units = ReadData();
                ReadData();


                var order = new xAstmOrder( storage )
                            {
                                f02_SequenceNr = seq++,
                                f04_InstumentSpecimenIds = new List<string> { accessionNumber },

                                f05_TestIds = new xAstmSerializableList<xAstmTestInfo>() { new xAstmTestInfo( storage ) { c04_TestCode = record } },

                                f03_SpecimenIds = new List<string> { accessionNumber }
                            };

                var result1 = new xAstmResult( storage )
                              {
                                  f02_SequenceNr = 1,

                                  f03_TestIds = new xAstmSerializableList<xAstmTestInfo>() { new xAstmTestInfo( storage ) { c04_TestCode = record } },
                                  f04_ResulValues = new List<string> { result },
                                  f05_Units = units,
                                  f09_ResultStatus = "F",

                                  f13_CompletedTimestamp = GetDateTime( dt )
                              };

                order.Results.Add( result1 );

                storage.Header.Patients[ 0 ].Orders.Add( order );
            }


            return storage;
        }

        /// <summary>
        /// Parses six two-digit groups: seconds, minutes, hours, day, month and a two-digit year.
        /// With a null provider the current culture is used, and text that does not match leaves
        /// DateTime.MinValue.
        /// </summary>
        private DateTime GetDateTime( string dt_ )
        {
            var dtm = DateTime.MinValue;
            //SSMMHHddMMyy
            DateTime.TryParseExact( dt_, "ssmmHHddMMyy", null, System.Globalization.DateTimeStyles.None, out dtm );

            return dtm;
        }

        /// <summary>
        /// Loops once a second until exitEvent_ is signalled.
        /// </summary>
        private void ToDeviceQueProc( ManualResetEvent exitEvent_ )
        {
            while( true )
            {
                if( exitEvent_.WaitOne( 1000 ) )
                {
                    break;
                }

                if( LinkState == eLinkState.Active )
                {
                    if( !m_ToDeviceMsgQue.isEmpty )
                    {
                        if( vmGuid.Value != Guid.Empty )
                        {
                            continue;
                            // busy
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches on the runtime type of xm_ to the matching HandleMessage overload; a type
        /// with no overload makes the runtime binder throw.
        /// </summary>
        public override void ReceiveMessage( xmIMessage xm_ )
        {
            HandleMessage( (dynamic)xm_ );
        }


        /// <summary>
        /// Opens the connector resource; polling starts once xmResourceOpen arrives.
        /// </summary>
        private void HandleMessage( xmRun xm_ )
        {
            ConnectToResource();
        }

        private void HandleMessage( xmDeviceInfoReq xm_ )
        {
            xmDeviceInfoAvailable xdinfo = new xmDeviceInfoAvailable( ModuleUid );
            xdinfo.DevInfo = new DeviceInfo
                             {
                                 DeviceUid = ModuleUid,
                                 DeviceType = kvDeviceType.Translator,
                                 DeviceName = ModuleName,
                                 DeviceDesc = m_module.description
                             };

            PostToParent( xdinfo );
        }

        /// <summary>
        /// Only xwmOrder messages are kept. The ASTM blob is deserialized and, on success, stored
        /// under the order's MessageUid and type name in the list that analyser queries search; a
        /// blob that fails to parse is logged and dropped.
        /// </summary>
        private void HandleMessage( xmRoutedWireMessage xm_ )
        {
            if( xm_.xwmMessage is xwmOrder )
            {
                var orders = xm_.xwmMessage as xwmOrder;

                var ptb = new PacketBuffer( orders.BinaryBlob, false );
                var storage = new xAstmStorage();

                if( !storage.Deserialize( ptb, true ) )
                {
                    m_log.Error( $"Unable to deserilize ASTM from {orders.GetType()?.ToString()}, {orders.MessageUid.ToString()}" );
                    return;
                }

                xAstmQueueEntry qe1 = new xAstmQueueEntry
                                     {
                                         MessageUid = orders.MessageUid,
                                         Timestamp = DateTime.Now,
                                         ContainerXwmType = orders.GetType().AssemblyQualifiedName,
                                         Storage = storage
                                     };

                m_RoutedMsgBuffer.Add( qe1 );
            }
            return;
        }

        /// <summary>
        /// Only allocates state; the timers are wired later in InitializeTranslator. The queue file
        /// is named after the module inside the configured database directory.
        /// </summary>
        public QuaritoDimension( xModule module_, xParamDictionary params_, IPluginActivator activator_ )
        : base( module_, params_, activator_ )
        {
            m_TimerBox = new EnvoyTimerBox();
            m_FramesFromDevice = new SyncList<PacketBuffer>();
            m_FramesToDevice = new SyncList<PacketBuffer>();

            reasons = new xParamDictionary();
            reasons.Add( "1", "Request in process" );
            reasons.Add( "2", "Result no longer available" );
            reasons.Add( "3", "Sample carrier in use" );
            reasons.Add( "4", "No memory to store request" );
            reasons.Add( "5", "Error in test request" );
            reasons.Add( "6", "Reserved" );
            reasons.Add( "7", "Sample carrier full" );
            reasons.Add( "8", "No known carriers" );
            reasons.Add( "9", "Incorrect Fluid Type" );

            Buffer = new PacketBuffer();
            m_ToDeviceMsgQue = new SyncList<DimensionQueEntry>();

            vmGuid = new VarMutex<Guid>();
            vmMsg = new VarMutex<xAstmQueueEntry>();

            m_ResourceUid = Guid.Empty;

            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>( m_log, Path.Combine( ConfigDb.Instance.DatabaseDir,
                                                                         ModuleName + "-queue.db" ) );
        }

        /// <summary>
        /// Wires the timers and line state, then reloads queued orders from disk. The count of
        /// entries matched by container type name is only logged.
        /// </summary>
        protected override void InitializeTranslator()
        {
            Initialize( this, this, m_params );

            m_RoutedMsgBuffer.ReadFromDisk();
            var qf = m_RoutedMsgBuffer.Find( itm => itm.ContainerXwmType == typeof( xAstmQueueEntry ).AssemblyQualifiedName );

            Log.Debug1( "Preparing " + qf.Count.ToString() + " que entries for Host Results" );

            vmGuid.Value = Guid.Empty;
        }

        /// <summary>
        /// The handlers are detached before the timer box is destroyed. The finally block sets Idle
        /// even when Destroy throws, so the link always ends Idle rather than Disabled.
        /// </summary>
        protected override void DestroyTranslator()
        {
            try
            {
                LinkState = eLinkState.Disabled;

                m_TimerBox.ReportRequestTimeOut -= Handle_ReportRequestTimeout;
                m_TimerBox.Wait4AckTimeOut -= Handle_Wait4AckTimeOut;
                m_TimerBox.Wait4ResponseTimeOut -= Handle_Wait4ResponseTimeOut;
                m_TimerBox.Wait4ReportTimeOut -= Handle_Wait4ReportTimeOut;

                 m_TimerBox.Destroy();
            }
            finally
            {
                LinkState = eLinkState.Idle;
            }
        }
    }
}
