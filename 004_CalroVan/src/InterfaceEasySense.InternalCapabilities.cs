/*
 * Answers internal capability queries for the connected device by turning a capability selector
 * into an integer. The answer depends on the current model in m_nModel and, for a few entries, on
 * m_nFirmwareVersion. An outer switch picks the capability and an inner switch on the model picks
 * the value, so each case group works as a small lookup table. Most groups yield 0 or 1, but some
 * yield other codes: 2 for a timing header action, -1 for a serial number format, and 4 and 5 for
 * the digital channel entries. The method only reads the two fields, so its answer follows
 * whatever they hold at call time.
 */
using System.Windows.Forms;
using System.Runtime.Serialization.Formatters.Binary;
using JalreNex;
using System.Timers;
using System.Drawing.Imaging;
using System.Net.Sockets;


#pragma warning disable 1591

namespace CalroVan
{
    public partial class InterfaceEasySense : InterfaceBase
    {
        /// <summary>
        /// Has no side effects and can be called any number of times. A new Model value has to be
        /// added to each inner switch below to get an explicit answer. Without that, groups that
        /// end in break or default answer 0, and SerialNumberFormat answers -1, rather than raising
        /// an error.
        /// </summary>
        private int GetInternalCapabilities( IntCapabilities ic )
        {
            // An unknown capability goes to the outer default and yields 0. That is the same value
            // many groups return for a listed model, so a caller cannot tell an unknown capability
            // from a real 0 answer.
            switch( ic )
            {
                // OverPICHID gives 1 for the primary logger, the USB VLog, VHub and VuPlus models,
                // and VuPlusBLE. It gives 0 for the older interfaces, the Q series, the E series,
                // the Vision models, and the WiFi and BLE hub variants.
                case IntCapabilities.OverPICHID:
                    switch( m_nModel )
                    {
                        case Model.Interface:
                        case Model.RealTime:
                        case Model.Logger:
                        case Model.Advanced:
                        case Model.Fast:
                        case Model.Professional:
                        case Model.Flash:
                        case Model.QAdvanced:
                        case Model.Q3:
                        case Model.Q5:
                        case Model.Link:
                        case Model.QTimer:
                        case Model.Q3p:
                        case Model.Q5p:
                        case Model.E1L:
                        case Model.E3L:
                        case Model.E4L:
                        case Model.VisionCE:
                        case Model.VisionPCUSB:
                            return 0;
                        case Model.PrimaryLogger:
                        case Model.VLog4USB:
                        case Model.VLog8USB:
                        case Model.VuPlusUSB:
                        case Model.VuPlusBLE:
                        case Model.VHub4USB:
                        case Model.VHub8USB:
                            return 1;
                        // This second list of 0 cases only groups the WiFi and BLE variants apart.
                        // It gives the same result as the first list, so moving a model between
                        // the two lists changes nothing.
                        case Model.VLog4WiFi:
                        case Model.VLog8WiFi:
                        case Model.VisionPCWiFi:
                        case Model.VHub4WiFi:
                        case Model.VHub4BLE:
                        case Model.VHub8WiFi:
                        case Model.VHub8BLE:
                            return 0;
                        // An unlisted model breaks out of the inner switch, then out of the outer
                        // case, and reaches the final return 0.
                        default:
                            break;
                    }
                    // Break rather than return is used to leave the outer case, since C# does not
                    // allow falling through into the next capability.
                    break;
                // SetTimeOnOpen gives 0 for the basic interfaces, Flash, Link, the E series and
                // both VisionPC variants. It gives 1 for the remaining listed models, including
                // the Q series, VisionCE and every VLog, VHub and VuPlus variant. For example, E1L
                // gives 0 while VisionCE gives 1.
                case IntCapabilities.SetTimeOnOpen:
                    switch( m_nModel )
                    {
                        case Model.Interface:
                        case Model.RealTime:
                        case Model.Fast:
                        case Model.Flash:
                        case Model.Link:
                        case Model.E1L:
                        case Model.E3L:
                        case Model.E4L:
                        case Model.VisionPCUSB:
                        case Model.VisionPCWiFi:
                            return 0;
                        case Model.Logger:
                        case Model.Advanced:
                        case Model.Professional:
                        case Model.QAdvanced:
                        case Model.Q3:
                        case Model.Q5:
                        case Model.QTimer:
                        case Model.Q3p:
                        case Model.Q5p:
                        case Model.VisionCE:
                        case Model.PrimaryLogger:
                        case Model.VLog4USB:
                        case Model.VLog8USB:
                        case Model.VuPlusUSB:
                        case Model.VuPlusBLE:
                        case Model.VHub4USB:
                        case Model.VHub4WiFi:
                        case Model.VLog4WiFi:
                        case Model.VLog8WiFi:
                        case Model.VHub4BLE:
                        case Model.VHub8USB:
                        case Model.VHub8WiFi:
                        case Model.VHub8BLE:
                            return 1;
                        default:
                            break;
                    }
                    break;
                // SensorRangeUseNewCommands is one of only two groups that read
                // m_nFirmwareVersion, the other being SupportsStreamCommand. Here the same model
                // can answer differently depending on the firmware the field holds.
                case IntCapabilities.SensorRangeUseNewCommands:
                    switch( m_nModel )
                    {
                        case Model.Interface:
                        case Model.RealTime:
                        case Model.Logger:
                        case Model.Advanced:
                        case Model.Fast:
                        case Model.Professional:
                        case Model.Flash:
                            return 0;
                        case Model.Q3:
                        case Model.Q5:
                            // Q3 and Q5 switch to 1 from firmware 18 upward. Version 17 gives 0,
                            // while 18 or 19 give 1.
                            return (m_nFirmwareVersion >= 18) ? 1 : 0;
                        case Model.Link:
                            // Link uses a lower threshold than Q3 and Q5, so firmware 17 already
                            // gives 1 and 16 gives 0. SupportsStreamCommand gates Link at 18
                            // instead, so a Link on firmware 17 reports this capability but not
                            // streaming.
                            return (m_nFirmwareVersion >= 17) ? 1 : 0;
                        // Every model in this list answers 1 whatever m_nFirmwareVersion holds.
                        case Model.QAdvanced:
                        case Model.QTimer:
                        case Model.Q3p:
                        case Model.Q5p:
                        case Model.E1L:
                        case Model.E3L:
                        case Model.E4L:
                        case Model.VisionCE:
                        case Model.VisionPCUSB:
                        case Model.PrimaryLogger:
                        case Model.VLog4USB:
                        case Model.VLog4WiFi:
                        case Model.VLog8USB:
                        case Model.VLog8WiFi:
                        case Model.VisionPCWiFi:
                        case Model.VuPlusUSB:
                        case Model.VuPlusBLE:
                        case Model.VHub4USB:
                        case Model.VHub4WiFi:
                        case Model.VHub4BLE:
                        case Model.VHub8USB:
                        case Model.VHub8WiFi:
                        case Model.VHub8BLE:
                            return 1;
                        default:
                            break;
                    }
                    break;
                // SensorRangeUseNewCommands2 is narrower than the first range group. Only the
                // primary logger and the VLog, VuPlus and VHub families give 1; the Q series,
                // Link, E series and Vision models give 0, with no firmware check. A Q3 on
                // firmware 18 therefore gives 1 for the first range group and 0 here.
                case IntCapabilities.SensorRangeUseNewCommands2:
                    switch( m_nModel )
                    {
                        case Model.Interface:
                        case Model.RealTime:
                        case Model.Logger:
                        case Model.Advanced:
                        case Model.Fast:
                        case Model.Professional:
                        case Model.Flash:
                        case Model.QAdvanced:
                        case Model.Q3:
                        case Model.Q5:
                        case Model.Link:
                        case Model.QTimer:
                        case Model.Q3p:
                        case Model.Q5p:
                        case Model.E1L:
                        case Model.E3L:
                        case Model.E4L:
                        case Model.VisionCE:
                        case Model.VisionPCUSB:
                        case Model.VisionPCWiFi:
                            return 0;
                        case Model.PrimaryLogger:
                        case Model.VLog4USB:
                        case Model.VLog4WiFi:
                        case Model.VLog8USB:
                        case Model.VLog8WiFi:
                        case Model.VuPlusUSB:
                        case Model.VuPlusBLE:
                        case Model.VHub4USB:
                        case Model.VHub4WiFi:
                        case Model.VHub4BLE:
                        case Model.VHub8USB:
                        case Model.VHub8WiFi:
                        case Model.VHub8BLE:
                            return 1;
                        default:
                            break;
                    }
                    break;
                // CanReturnSACKAfterLog gives 0 for the seven models from Interface to Flash and 1
                // for every other listed model.
                case IntCapabilities.CanReturnSACKAfterLog:
                    switch( m_nModel )
                    {
                        case Model.Interface:
                        case Model.RealTime:
                        case Model.Logger:
                        case Model.Advanced:
                        case Model.Fast:
                        case Model.Professional:
                        case Model.Flash:
                            return 0;
                        case Model.QAdvanced:
                        case Model.Q3:
                        case Model.Q5:
                        case Model.Link:
                        case Model.QTimer:
                        case Model.Q3p:
                        case Model.Q5p:
                        case Model.E1L:
                        case Model.E3L:
                        case Model.E4L:
                        case Model.VisionCE:
                        case Model.VisionPCUSB:
                        case Model.VisionPCWiFi:
                        case Model.PrimaryLogger:
                        case Model.VLog4USB:
                        case Model.VLog4WiFi:
                        case Model.VLog8USB:
                        case Model.VLog8WiFi:
                        case Model.VuPlusUSB:
                        case Model.VuPlusBLE:
                        case Model.VHub4USB:
                        case Model.VHub4WiFi:
                        case Model.VHub4BLE:
                        case Model.VHub8USB:
                        case Model.VHub8WiFi:
                        case Model.VHub8BLE:
                            return 1;
                        default:
                            break;
                    }
                    break;
                // SupportsExtendedHeaderDescription gives 1 only for QAdvanced, QTimer, Q3p and
                // Q5p. Every other listed model gives 0, and unlisted ones fall through to the
                // final 0.
                case IntCapabilities.SupportsExtendedHeaderDescription:
                    switch( m_nModel )
                    {
                        case Model.Interface:
                        case Model.RealTime:
                        case Model.Logger:
                        case Model.Advanced:
                        case Model.Fast:
                        case Model.Professional:
                        case Model.Flash:
                        case Model.Q3:
                        case Model.Q5:
                        case Model.Link:
                        case Model.E1L:
                        case Model.E3L:
                        case Model.E4L:
                        case Model.VisionCE:
                        case Model.VisionPCUSB:
                        case Model.VisionPCWiFi:
                        case Model.PrimaryLogger:
                        case Model.VLog4USB:
                        case Model.VLog4WiFi:
                        case Model.VLog8USB:
                        case Model.VLog8WiFi:
                        case Model.VuPlusUSB:
                        case Model.VuPlusBLE:
                        case Model.VHub4USB:
                        case Model.VHub4WiFi:
                        case Model.VHub4BLE:
                        case Model.VHub8USB:
                        case Model.VHub8WiFi:
                        case Model.VHub8BLE:
                            return 0;
                        case Model.QAdvanced:
                        case Model.QTimer:
                        case Model.Q3p:
                        case Model.Q5p:
                            return 1;
                        default:
                            break;
                    }
                    break;
                // TimingExtendedHeaderAction returns one of three codes (0, 1 or 2) rather than a
                // yes/no answer. Callers must compare against specific values, because treating
                // any nonzero result alike would merge the 1 and 2 cases.
                case IntCapabilities.TimingExtendedHeaderAction:
                    switch( m_nModel )
                    {
                        case Model.Interface:
                        case Model.RealTime:
                        case Model.Logger:
                        case Model.Advanced:
                        case Model.Fast:
                        case Model.Professional:
                        case Model.Flash:
                        case Model.Q3:
                        case Model.Q5:
                        case Model.Link:
                        case Model.E1L:
                        case Model.E3L:
                        case Model.E4L:
                        case Model.VisionCE:
                        case Model.VisionPCUSB:
                        case Model.VisionPCWiFi:
                            return 0;
                        // QAdvanced and QTimer share code 2 with the logger, VuPlus and hub
                        // families. Their siblings Q3p and Q5p below get 1, and Q3 and Q5 got 0
                        // above.
                        case Model.QAdvanced:
                        case Model.QTimer:
                        case Model.PrimaryLogger:
                        case Model.VLog4USB:
                        case Model.VLog4WiFi:
                        case Model.VLog8USB:
                        case Model.VLog8WiFi:
                        case Model.VuPlusUSB:
                        case Model.VuPlusBLE:
                        case Model.VHub4USB:
                        case Model.VHub4WiFi:
                        case Model.VHub4BLE:
                        case Model.VHub8USB:
                        case Model.VHub8WiFi:
                        case Model.VHub8BLE:
                            return 2;
                        // Q3p and Q5p are the only models that produce code 1 in this group.
                        case Model.Q3p:
                        case Model.Q5p:
                            return 1;
                        default:
                            break;
                    }
                    break;
                // SerialNumberFormat has three outcomes. Interface and any unlisted model give -1;
                // RealTime through Link give 0; QAdvanced, QTimer, Q3p, Q5p, the E and Vision
                // models, and all logger, VuPlus and hub models give 1.
                case IntCapabilities.SerialNumberFormat:
                    switch( m_nModel )
                    {
                        case Model.Interface:
                            return -1;
                        case Model.RealTime:
                        case Model.Logger:
                        case Model.Advanced:
                        case Model.Fast:
                        case Model.Professional:
                        case Model.Flash:
                        case Model.Q3:
                        case Model.Q5:
                        case Model.Link:
                            return 0;
                        case Model.QAdvanced:
                        case Model.QTimer:
                        case Model.Q3p:
                        case Model.Q5p:
                        case Model.E1L:
                        case Model.E3L:
                        case Model.E4L:
                        case Model.VisionCE:
                        case Model.VisionPCUSB:
                        case Model.VisionPCWiFi:
                        case Model.PrimaryLogger:
                        case Model.VLog4USB:
                        case Model.VLog4WiFi:
                        case Model.VLog8USB:
                        case Model.VLog8WiFi:
                        case Model.VuPlusUSB:
                        case Model.VuPlusBLE:
                        case Model.VHub4USB:
                        case Model.VHub4WiFi:
                        case Model.VHub4BLE:
                        case Model.VHub8USB:
                        case Model.VHub8WiFi:
                        case Model.VHub8BLE:
                            return 1;
                        // Unlike most groups, the fallback here is -1, not 0, so an unrecognised
                        // model can be told apart from the older format. Every path in this inner
                        // switch returns, so no break follows it.
                        default:
                            return -1;
                    }
                // SupportsATCommand gives 1 for QAdvanced, QTimer, Q3p, Q5p, the primary logger,
                // and the USB VLog and VuPlus models. The WiFi and BLE variants and all VHub
                // models, USB ones included, give 0.
                case IntCapabilities.SupportsATCommand:
                    switch( m_nModel )
                    {
                        case Model.Interface:
                        case Model.RealTime:
                        case Model.Logger:
                        case Model.Advanced:
                        case Model.Fast:
                        case Model.Professional:
                        case Model.Flash:
                        case Model.Q3:
                        case Model.Q5:
                        case Model.Link:
                        case Model.E1L:
                        case Model.E3L:
                        case Model.E4L:
                        case Model.VisionCE:
                        case Model.VisionPCUSB:
                        case Model.VisionPCWiFi:
                        case Model.VLog4WiFi:
                        case Model.VLog8WiFi:
                        case Model.VuPlusBLE:
                        case Model.VHub4USB:
                        case Model.VHub4WiFi:
                        case Model.VHub4BLE:
                        case Model.VHub8USB:
                        case Model.VHub8WiFi:
                        case Model.VHub8BLE:
                            return 0;
                        case Model.QAdvanced:
                        case Model.QTimer:
                        case Model.Q3p:
                        case Model.Q5p:
                        case Model.PrimaryLogger:
                        case Model.VLog4USB:
                        case Model.VLog8USB:
                        case Model.VuPlusUSB:
                            return 1;
                        // The explicit 0 for unlisted models matches what the final return would
                        // give; it is written out because this switch ends without a break.
                        default:
                            return 0;
                    }
                // AskToModRetrieve gives 1 only for Q3, Q5, Q3p and Q5p. Model.Advanced is in
                // neither list, so it reaches the default, breaks out and gets 0 from the final
                // return, the same value as the listed 0 models.
                case IntCapabilities.AskToModRetrieve:
                    switch( m_nModel )
                    {
                        case Model.Interface:
                        case Model.RealTime:
                        case Model.Logger:
                        case Model.Fast:
                        case Model.Professional:
                        case Model.Flash:
                        case Model.QAdvanced:
                        case Model.Link:
                        case Model.QTimer:
                        case Model.E1L:
                        case Model.E3L:
                        case Model.E4L:
                        case Model.VisionPCUSB:
                        case Model.VisionPCWiFi:
                        case Model.VisionCE:
                        case Model.PrimaryLogger:
                        case Model.VLog4USB:
                        case Model.VLog4WiFi:
                        case Model.VLog8USB:
                        case Model.VLog8WiFi:
                        case Model.VuPlusUSB:
                        case Model.VuPlusBLE:
                        case Model.VHub4USB:
                        case Model.VHub4WiFi:
                        case Model.VHub4BLE:
                        case Model.VHub8USB:
                        case Model.VHub8WiFi:
                        case Model.VHub8BLE:
                            return 0;
                        case Model.Q3:
                        case Model.Q5:
                        case Model.Q3p:
                        case Model.Q5p:
                            return 1;
                        default:
                            break;
                    }
                    break;
                // DigitalAChannel gives a number rather than a yes/no answer. It is 4 for the six
                // models from Interface to Professional plus QAdvanced, and 0 for every other
                // listed model, Flash included.
                case IntCapabilities.DigitalAChannel:
                    switch( m_nModel )
                    {
                        case Model.Interface:
                        case Model.RealTime:
                        case Model.Logger:
                        case Model.Advanced:
                        case Model.Fast:
                        case Model.Professional:
                        case Model.QAdvanced:
                            return 4;
                        case Model.Flash:
                        case Model.Q3:
                        case Model.Q5:
                        case Model.Link:
                        case Model.QTimer:
                        case Model.Q3p:
                        case Model.Q5p:
                        case Model.E1L:
                        case Model.E3L:
                        case Model.E4L:
                        case Model.VisionCE:
                        case Model.VisionPCUSB:
                        case Model.VisionPCWiFi:
                        case Model.VLog4USB:
                        case Model.VLog4WiFi:
                        case Model.VLog8USB:
                        case Model.VLog8WiFi:
                        case Model.VuPlusUSB:
                        case Model.VuPlusBLE:
                        case Model.VHub4USB:
                        case Model.VHub4WiFi:
                        case Model.VHub4BLE:
                        case Model.VHub8USB:
                        case Model.VHub8WiFi:
                        case Model.VHub8BLE:
                        case Model.PrimaryLogger:
                            return 0;
                        default:
                            break;
                    }
                    break;
                // DigitalBChannel splits the models exactly as DigitalAChannel does. In each half
                // the B value is the A value plus one: 4 and 5 for the first group, 0 and 1 for
                // the rest. Unlisted models get 0 from the final return here too, not 1.
                case IntCapabilities.DigitalBChannel:
                    switch( m_nModel )
                    {
                        case Model.Interface:
                        case Model.RealTime:
                        case Model.Logger:
                        case Model.Advanced:
                        case Model.Fast:
                        case Model.Professional:
                        case Model.QAdvanced:
                            return 5;
                        case Model.Flash:
                        case Model.Q3:
                        case Model.Q5:
                        case Model.Link:
                        case Model.QTimer:
                        case Model.Q3p:
                        case Model.Q5p:
                        case Model.E1L:
                        case Model.E3L:
                        case Model.E4L:
                        case Model.VisionCE:
                        case Model.VisionPCUSB:
                        case Model.VisionPCWiFi:
                        case Model.PrimaryLogger:
                        case Model.VLog4USB:
                        case Model.VLog4WiFi:
                        case Model.VLog8USB:
                        case Model.VLog8WiFi:
                        case Model.VuPlusUSB:
                        case Model.VuPlusBLE:
                        case Model.VHub4USB:
                        case Model.VHub4WiFi:
                        case Model.VHub4BLE:
                        case Model.VHub8USB:
                        case Model.VHub8WiFi:
                        case Model.VHub8BLE:
                            return 1;
                        default:
                            break;
                    }
                    break;
                // SupportsStreamCommand gives 1 for the E series, VisionCE, VisionPCUSB, and the
                // BLE variants of VuPlus and both hubs. The USB and WiFi logger and hub models
                // give 0, and VisionPCWiFi gives 0 even though VisionPCUSB gives 1.
                case IntCapabilities.SupportsStreamCommand:
                    switch( m_nModel )
                    {
                        case Model.Interface:
                        case Model.RealTime:
                        case Model.Logger:
                        case Model.Advanced:
                        case Model.Fast:
                        case Model.Professional:
                        case Model.Flash:
                        case Model.QAdvanced:
                        case Model.Q3:
                        case Model.Q5:
                        case Model.QTimer:
                        case Model.Q3p:
                        case Model.Q5p:
                        case Model.PrimaryLogger:
                        case Model.VLog4USB:
                        case Model.VLog4WiFi:
                        case Model.VLog8USB:
                        case Model.VLog8WiFi:
                        case Model.VisionPCWiFi:
                        case Model.VuPlusUSB:
                        case Model.VHub4USB:
                        case Model.VHub4WiFi:
                        case Model.VHub8USB:
                        case Model.VHub8WiFi:
                            return 0;
                        case Model.Link:
                            // Link is the only model in this group whose answer depends on
                            // firmware. Version 18 or above gives 1, so a Link reporting 17 gives
                            // 0 here.
                            return (m_nFirmwareVersion >= 18) ? 1 : 0;
                        case Model.E1L:
                        case Model.E3L:
                        case Model.E4L:
                        case Model.VisionCE:
                        case Model.VisionPCUSB:
                        case Model.VuPlusBLE:
                        case Model.VHub4BLE:
                        case Model.VHub8BLE:
                            return 1;
                        // The explicit default 0 means this group always returns from inside its
                        // switch and never reaches the final return.
                        default:
                            return 0;
                    }
                // SupportsExtendedCalTable splits by family, with no firmware check. It gives 0
                // for the interfaces, the Q series, Link and the E series, and 1 for the three
                // Vision models and every logger, VuPlus and VHub variant.
                case IntCapabilities.SupportsExtendedCalTable:
                    switch( m_nModel )
                    {
                        case Model.Interface:
                        case Model.RealTime:
                        case Model.Logger:
                        case Model.Advanced:
                        case Model.Fast:
                        case Model.Professional:
                        case Model.Flash:
                        case Model.QAdvanced:
                        case Model.Q3:
                        case Model.Q5:
                        case Model.Link:
                        case Model.QTimer:
                        case Model.Q3p:
                        case Model.Q5p:
                        case Model.E1L:
                        case Model.E3L:
                        case Model.E4L:
                            return 0;
                        case Model.VisionCE:
                        case Model.VisionPCUSB:
                        case Model.VisionPCWiFi:
                        case Model.PrimaryLogger:
                        case Model.VLog4USB:
                        case Model.VLog4WiFi:
                        case Model.VLog8USB:
                        case Model.VLog8WiFi:
                        case Model.VuPlusUSB:
                        case Model.VuPlusBLE:
                        case Model.VHub4USB:
                        case Model.VHub4WiFi:
                        case Model.VHub4BLE:
                        case Model.VHub8USB:
                        case Model.VHub8WiFi:
                        case Model.VHub8BLE:
                            return 1;
                        default:
                            return 0;
                    }
                // Outer default: any capability without a case of its own answers 0.
                default:
                    return 0;
            }
            // Reached only when an inner switch breaks, meaning an unlisted model in a group with
            // no default value of its own. C# also requires a return on this path because those
            // breaks leave the outer switch.
            return 0;
        }
    }

}
