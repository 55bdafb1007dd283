/*
 * Wraps an initialized setting as a knob whose value is changed by sending apply or commit
 * messages to a virtual device processor and waiting for the reply. Initialize copies the
 * setting's values into Data. Validate and Propose pick a value by its ValueID. Activate sends the
 * proposed raw value and blocks until ActivationResponse, called on another thread, records any
 * error and signals the shared event. On success the proposed value becomes Committed or Active,
 * and Proposed is cleared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Contracts;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.VirtualDevices;
using Intel.Utilities;
using Intel.GenericParameters.Input;
using Intel.GenericParameters.ReadOnly;

namespace Intel.PerfTune.Knobs
{
    /// <summary>
    /// Knob that can be activated in the normal way by sending an ApplyCommit Message to the virtual device
    /// </summary>
    public class VanillaKnob : Knob
    {
        public ItemId ID { get; protected set; }

        protected IInitializedSetting initSetting;
        private IVirtualDeviceCommandProcessor virtualDeviceCommandProcessor;

        /// <summary>
        /// ActivationResponse writes it, and Activate reads it after the event fires; null means
        /// the last reply reported success.
        /// </summary>
        public Exception ActivationError;
        /// <summary>
        /// Starts unsignalled; each reply sets it, and Activate resets it before each send.
        /// </summary>
        private ManualResetEvent ActivationEvent = new ManualResetEvent( false );
        /// <summary>
        /// Milliseconds for WaitOne, so Activate waits up to 10 seconds.
        /// </summary>
        private const int ACTIVATION_TIMEOUT = 10000;

        public VanillaKnob( KnobConfiguration config )
            : base( config )
        {
            virtualDeviceCommandProcessor = IoC.Resolve<IVirtualDeviceCommandProcessor>();
        }

        /// <summary>
        /// A HardwareControlledModeSetting takes its ValueID from its ToString text and its raw
        /// value from its Value as a decimal. The conversion uses the invariant culture, so the
        /// result does not depend on the machine's locale.
        /// </summary>
        private KnobValue CreateKnobValue(IComparable value)
        {
            Contract.Assert(value != null, "Provided knob value is null. Id: " + ID);
            HardwareControlledModeSetting setting = value as HardwareControlledModeSetting;
            KnobValue kv = null;
            if (setting != null)
            {
                decimal rawValue = Convert.ToDecimal( setting.Value, CultureInfo.InvariantCulture );
                ValueID id = new ValueID(setting.ToString());
                kv = new KnobValue(value, id, rawValue);
            }
            else
            {
                kv = new KnobValue(value);
            }
            return kv;
        }

        #region Knob implementations

        /// <summary>
        /// Returns false only for a null setting, leaving the knob untouched; otherwise it fills
        /// Data and returns true. ApplyOnly is set when the setting cannot commit.
        /// </summary>
        public bool Initialize( ItemId id, IInitializedSetting initset )
        {
            if ( initset == null )
            {
                return false;
            }

            Type dataType = initset.DataType;

            ID = id;
            initSetting = initset;

            Data.Precision = initset.Precision;

            Data.Boot = CreateKnobValue(initset.ValueOnBoot);
            Data.Default = CreateKnobValue(initset.SystemDefaultValue);
            Data.Active = CreateKnobValue(initset.Value);
            Data.Proposed = null;

            // The hardware-controlled mode value is optional; Validate and Propose check it only
            // when Data holds one.
            if( initset.HardwareControlledModeValue != null )
            {
                Data.HardwareControlledMode = CreateKnobValue( initset.HardwareControlledModeValue );
                Data.HardwareControlledModeRequiresReboot = initset.HardwareControlledModeRequiresReboot;
            }
            Data.Settable = initset.IsValueWritable;
            Data.RebootRequired = initset.IsRebootRequired;

            Data.ApplyOnly = !initset.CommitSupported;
            
            // Only discrete settings add supported values, each built with the setting's DataType;
            // null entries are skipped.
            if( initset is IInitializedDiscreteSetting )
            {
                IInitializedDiscreteSetting disSetting = initset as IInitializedDiscreteSetting;
                foreach(IComparable supportedValue in disSetting.SupportedValues)
                {
                    if (supportedValue == null)
                    {
                        LoggerBase<Logger>.TraceWarn("Null SupportedValues entry in IInitializedDiscreteSetting");
                        continue;
                    }

                    var ptVal = new KnobValue(dataType, supportedValue);

                    Data.SupportedValues.Add(ptVal);
                }
            }

            return true;
        }

        public override bool Validate( ValueID value )
        {
            if ( Data.HardwareControlledMode != null && Data.HardwareControlledMode.ID.Equals( value ) )
            {
                return true;
            }

            return Data.SupportedValues.Exists( v => v.ID.Equals( value ) );
        }

        public override void Propose( ValueID value )
        {
            // - if it is the case of HardwareControlledMode
            if ( Data.HardwareControlledMode != null && Data.HardwareControlledMode.ID.Equals( value ) )
            {
                Data.Proposed = Data.HardwareControlledMode;
            }
            else
            {
                // Single throws when no supported value has this id, or more than one does, so
                // call Validate first.
                Data.Proposed = Data.SupportedValues.Single( v => v.ID.Equals( value ) );
            }
        }
        
        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Threading.WaitHandle.#WaitOne(System.Int32)")]
        public override void Activate( bool commit )
        {
            BaseVirtualDeviceCommandMessage message;

            if ( commit )
            {
                LoggerBase<Logger>.Trace( "Committing value {0} (reboot required)", Data.Proposed );
                message = new VirtualDeviceCommitCommand(ID, ActivationResponse, Data.Proposed.RawValue);
            }
            else
            {
                if ( Data.RebootRequired )
                {
                    var errMessage = LogTools.Format("Unable to apply change to Knob {0} because it is RebootRequired", Data.Configuration.ID);
                    LoggerBase<Logger>.TraceError(errMessage);
                    throw new ApplicationException(errMessage);
                }

                LoggerBase<Logger>.Trace( "Applying value {0} (no reboot)", Data.Proposed );
                message = new VirtualDeviceApplyCommand(ID, ActivationResponse, Data.Proposed.RawValue);
            }

            // Reset before sending, because the reply can arrive on another thread before WaitOne
            // is reached; resetting after the send could lose that signal.
            ActivationEvent.Reset();
            ActivationError = null;

            // make sure we get the error messages from the DirectMmioNode
            virtualDeviceCommandProcessor.AddErrorInfo( message.IdOfEvent );

            // Three failures throw: the send is rejected, the reply carries an error (rethrown as
            // it is), or no reply comes within the timeout.
            if( virtualDeviceCommandProcessor.SendMessage(message) )
            {
                if ( ActivationEvent.WaitOne( ACTIVATION_TIMEOUT ) )
                {
                    if ( ActivationError != null )
                    {
                        LoggerBase<Logger>.TraceError( "Activation failed: {0}", LogTools.ExceptionDump( ActivationError ) );
                        throw ActivationError;
                    }
                }
                else
                {
                    // something else has happened-PT2 inability to communicate to clients for example
                    LoggerBase<Logger>.TraceError( "Activate attempt failed for knob: {0} setting to {1}, commit: {2}", ID.ToString(), Data.Proposed.RawValue, commit );
                    LoggerBase<Logger>.TraceError( "Activation timed out after {0}", ACTIVATION_TIMEOUT);
                    throw new TimeoutException();
                }
            }
            else
            {
                LoggerBase<Logger>.TraceError( "Failed to send activation command" );
                throw new ApplicationException( "Failed to send activation command" );
            }

            // activation success
            if ( commit )
            {
                Data.Committed = Data.Proposed;
            }
            else
            {
                Data.Active = Data.Proposed;
                initSetting.Value = Data.Active.RawValue;
            }
            // Cleared, so the next Activate needs a fresh Propose.
            Data.Proposed = null;
        }

        // Response closure for the Virtual Device Message
        public void ActivationResponse(IVirtualDeviceCommandMessage sender, EventId IdOfEvent, ItemId IdOfItem, ErrorTypes status, object ReturnValue, List<Exception> ErrorInfo)
        {
            // Only a Success status with a true Boolean reply leaves ActivationError as Activate
            // cleared it. A null, false or non-Boolean reply, or any other status, sets it.
            ErrorTypes retStatus = status;
            if (retStatus == ErrorTypes.Success)
            {
                if (ReturnValue == null)
                {
                    retStatus |= ErrorTypes.ErrorTypeValueTypeIsNull;
                    ActivationError = new ArgumentException(LogTools.Format("Virtual Device Apply/Commit Response: change of {0} failed for event_id={1}.", IdOfItem, IdOfEvent));
                }
                else
                {
                    // The as cast yields null for any non-Boolean object, which leads to the
                    // bad-value branch.
                    bool ?rValue = ReturnValue as bool ?;
                    if (rValue != null)
                    {
                        if (rValue.Value)
                        {
                            // Defined only to appease CA2004
                        } 
                        else  
                        {
                            retStatus |= ErrorTypes.ErrorTypeValueFalse;
                            ActivationError = new VirtualDeviceException(LogTools.Format("Virtual Device Apply/Commit Response: ReturnValue.Value==false for event_id={0} item_id={1}", IdOfEvent, IdOfItem));
                        }
                    }
                    else
                    {
                        retStatus |= ErrorTypes.BadValueToDeviceMessage;
                        ActivationError = new VirtualDeviceException(LogTools.Format("Virtual Device Apply/Commit Response: ReturnValue is non-null with type={0}. Expection (bool?). for event_id={1} item_id={2}", ReturnValue.GetType().FullName, IdOfEvent, IdOfItem));
                    }
                }
            }
            else
            {
                ActivationError = new VirtualDeviceException(LogTools.Format("Virtual Device Apply/Commit Response: status={0} for event_id={1} item_id={2}", status, IdOfEvent, IdOfItem));
            }

            // Wakes the WaitOne in Activate. A reply that comes after the timeout still sets the
            // event, which the next Activate resets.
            ActivationEvent.Set(); // notify other thread
        }
        #endregion

    }
}
