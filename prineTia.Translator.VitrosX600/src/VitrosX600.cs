/*
 * Translates ASTM traffic for this analyzer. Outgoing orders are rewritten into the device's
 * specimen and test code form, host queries are answered from buffered routed orders, and incoming
 * results are unwrapped back to plain test codes. Queries and orders meet through the base class's
 * m_RoutedMsgBuffer and m_DeviceMsgQue, and result handling reads its settings from m_params.
 */
using System;
using System.Collections.Generic;

using prineTia.Framework;

namespace prineTia.Translator.VitrosX600
{
    public class VitrosX600 : xAstmTranslatorBase
    {
        public VitrosX600( xModule module_, xParamDictionary params_, IPluginActivator activator_ ) : base( module_, params_, activator_ )
        {
        }

        protected override void ProcessDeviceQueDerived( xAstmQueueEntry msg_ )
        {
            // Patient dates in outgoing messages are written as year, month and day with no
            // separators.
            msg_.Storage.DateTimeFormat_Patient = "yyyyMMdd";

            foreach ( xAstmPatient p in msg_.Storage.Header.Patients )
            {
                foreach ( xAstmOrder o in p.Orders )
                {
                    // Three-letter specimen codes become the device's numeric codes. Any other
                    // value, including null, falls to the default and becomes "UD".
                    switch ( o.f16_SpecimenDescriptor.c01_SpecimenType )
                    {
                        case "CSF":
                            o.f16_SpecimenDescriptor.c01_SpecimenType = "2";
                            break;

                        case "URN":
                            o.f16_SpecimenDescriptor.c01_SpecimenType = "3";
                            break;

                        case "BLD":
                            o.f16_SpecimenDescriptor.c01_SpecimenType = "4";
                            break;

                        case "SRM":
                            o.f16_SpecimenDescriptor.c01_SpecimenType = "5";
                            break;

                        case "PLA":
                            o.f16_SpecimenDescriptor.c01_SpecimenType = "6";
                            break;

                        case "AMN":
                            o.f16_SpecimenDescriptor.c01_SpecimenType = "7";
                            break;

                        default:
                            o.f16_SpecimenDescriptor.c01_SpecimenType = "UD";
                            break;
                    }

                    // Only the first test of an order keeps its own components, with its code
                    // wrapped. For tests GLU then BUN, the first c04 becomes "1.0+GLU+1.0". The
                    // second has c01 set to "BUN+1.0" and c02 through c04 emptied.
                    bool isFirstTest = true;

                    foreach ( xAstmTestInfo ti in o.f05_TestIds )
                    {
                        string testCode = ti.c04_TestCode;

                        if ( isFirstTest )
                        {
                            ti.c04_TestCode = "1.0+" + testCode + "+1.0";
                            isFirstTest = false;
                        }
                        else
                        {
                            ti.c01_TestId = testCode + "+1.0";
                            ti.c02_TestName = string.Empty;
                            ti.c03_TestIdType = string.Empty;
                            ti.c04_TestCode = string.Empty;
                        }
                    }
                }
            }
        }

        protected override void ProcessQuery( xAstmQuery query_ )
        {
            bool found = false;

            // Only buffered entries holding orders are searched. Other routed message types never
            // answer a query.
            List<xAstmQueueEntry> res = m_RoutedMsgBuffer.Find( itm => itm.ContainerXwmType == typeof( xwmOrder ).AssemblyQualifiedName );

            foreach ( xAstmQueueEntry qe in res ) // find in memory
            {
                xAstmHeader h = qe.Storage.Header;

                foreach ( xAstmPatient p in h.Patients )
                {
                    foreach ( xAstmOrder o in p.Orders )
                    {
                        // fAll matches every order. An entry is queued once, however many of its
                        // orders match.
                        if ( query_.f03_StartingRangeId.fAll == true || o.ContainsSpecimen( query_.f03_StartingRangeId.c02_SpecimenId ) )
                        {
                            found = true;

                            if ( m_DeviceMsgQue.Find( e => e == qe ).Count == 0 )
                                m_DeviceMsgQue.Add( qe );
                        }
                    }
                }
            }

            // A match has already queued its entries, so no reply is built.
            if ( found )
                return;

            // With no match, the reply is a header and a terminator with no patients, queued as
            // NotAcknowledged.
            xAstmStorage ws = new xAstmStorage();
            ws.Header = new xAstmHeader( ws );
            ws.Header.f05_SenderId.Add( "xLab" );
            ws.Header.f13_Version = "LIS2-A";
            ws.Header.f14_Timestamp = DateTime.Now;

            ws.Terminator = new xAstmTerminator( ws );
            ws.Terminator.f03_TerminationCode = "I"; // Unknown id

            xAstmQueueEntry response = new xAstmQueueEntry()
            {
                MessageUid = Guid.NewGuid(),
                Timestamp = DateTime.Now,
                Status = kvStatusCode.NotAcknowledged,
                ContainerXwmType = typeof( xwmOrder ).AssemblyQualifiedName,
                Storage = ws
            };

            m_DeviceMsgQue.Add( response );
        }

        protected override xAstmStorage ProcessResult( xAstmStorage storage_ )
        {
            // The parameter defaults to "true", so a result with no patients is dropped by
            // returning null unless the setting turns this off.
            if ( m_params.ParamBool( "ignore_nonepatient", "true" ) && storage_.Header.Patients.Count == 0 )
                return null;

            foreach ( xAstmPatient p in storage_.Header.Patients )
            {
                foreach ( xAstmOrder o in p.Orders )
                {
                    foreach ( xAstmResult r in o.Results )
                    {
                        // Every result is reported with final status "F", whatever the device
                        // sent.
                        r.f09_ResultStatus = "F";
                        // This undoes the order-side wrapping on the first test id only.
                        // "1.0+GLU+1.0" splits into "1.0", "GLU" and "1.0", and element 1, "GLU",
                        // is kept.
                        string[] strhosttest = r.f03_TestIds [0].c04_TestCode.Split( '+' );

                        r.f03_TestIds [0].c04_TestCode = strhosttest [1];
                    }
                }
            }

            return storage_;
        }
    }
}
