using System;
using System.Collections.Generic;

using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.ItemPrioritization;

namespace Intel.PerfTune.VirtualDevices
{
    /// <summary>
    /// Base implementation of the IVirtualDeviceCommandMessage and the
    /// IVirtualDeviceCommandProcessing interface
    /// </summary>
    /// 
    /// <remarks>
    /// Not directly harness-visible; all using code should
    /// access factory methods and IVirtualDeviceCommandMessage
    /// </remarks>
    public abstract class BaseVirtualDeviceCommandMessage : IVirtualDeviceCommandMessage, IVirtualDeviceCommandProcessing
    {
        #region Data Members
        protected bool m_MessageReady; //Set to true only after a command is fully instantiated, 
                                       //this allows all of its fields to be set before triggering 
                                       //the command processor to interpret its fields. 
                                       //Note that responses inherit from the command class,
                                       //so they don't need their own readiness flag.

        protected ItemId m_IdOfItem; //all commands are qualified by an item
                                     //so all commands are derived from this type
                                     //and have this member.
        protected EventId m_IdOfEvent; //Associates an event id with this command.  Responses
                                       //copy the same event as the command they are 
                                       //responding to.  Any time EventId is zero,
                                       //the command is a unique request, and a new
                                       //EventId must be generated.  Each time an 
                                       //event is forwarded, the forwarding command 
                                       //must increment its event id member.

        protected MessagePriority m_PriorityLevel;

        protected VirtualDeviceResponse m_ResponseMethod;
        protected VirtualDeviceCommandType m_CommandType; //Allows the processor to select appropriate behavior
                                                          //upon receiving a command.
                                                          //It's easier to reference a byte than a fully-qualified
                                                          //datatype association, so we just store this value here.

        #region Some commands require parameters

        internal IDictionary<ItemId, IComparable> m_ParameterList;

        //this member lets us customize the command processing
        //upon receipt by the command processor.
        //Typically only used by commands made with the
        //private factory, must be set after command creation.
        internal ProcessVirtualDeviceCommand m_ProcessCommand;

        #endregion

        #endregion Data Members

        #region Constructors

        /// <summary>
        /// Creates a command with an initialized event id.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="command_type"></param>
        /// <param name="priority"></param>
        /// <param name="response_method"></param>
        protected BaseVirtualDeviceCommandMessage(ItemId item, VirtualDeviceCommandType command_type, MessagePriority priority, VirtualDeviceResponse response_method)
        {
            // Every message gets a fresh event id at construction. m_MessageReady stays false
            // until the derived constructor sets it as its last step.
            m_CommandType = command_type;
            m_IdOfItem = item;
            m_IdOfEvent = EventIdGenerator.GenerateEventId();
            m_PriorityLevel = priority;
            m_ParameterList = null;
            m_ResponseMethod = response_method;

            m_MessageReady = false;
        }

        /// <summary>
        /// This leaves the event id, item, type and response at their defaults and m_MessageReady
        /// false.
        /// </summary>
        public BaseVirtualDeviceCommandMessage()
        {
            m_ParameterList = null;
        }
        #endregion Constructors

        #region Public Properties 

        /// <summary>
        /// Changing the item after construction does not move the apply or commit parameter, which
        /// stays keyed by the original item. It also does not update the priority chosen from that
        /// item.
        /// </summary>
        public virtual ItemId IdOfItem
        {
            get { return m_IdOfItem; }
            set { m_IdOfItem = value; }
        }

        public virtual VirtualDeviceResponse ResponseHandler
        {
            get { return m_ResponseMethod; }
            set { m_ResponseMethod = value; }
        }

        #endregion Public Properties

        #region Public Interface

        public virtual EventId IdOfEvent
        {
            get
            {
                return m_IdOfEvent;
            }
        }
        #endregion Public Interface
        #region IVirtualDeviceCommandProcessing Interface

        /// <summary>
        /// This is reachable only through IVirtualDeviceCommandProcessing, and it is null unless
        /// set after creation.
        /// </summary>
        ProcessVirtualDeviceCommand IVirtualDeviceCommandProcessing.ProcessCommand
        {
            get { return m_ProcessCommand; }
            set { m_ProcessCommand = value; }
        }

        /// <summary>
        /// The event id can be set only through the processing interface. The public IdOfEvent is
        /// read-only.
        /// </summary>
        EventId IVirtualDeviceCommandProcessing.IdOfEvent
        {
            get { return m_IdOfEvent; }
            set { m_IdOfEvent = value; }
        }

        MessagePriority IVirtualDeviceCommandProcessing.PriorityLevel
        {
            get { return m_PriorityLevel; }
        }

        /// <summary>
        /// Allows calling code to know when all member data are initialized.
        /// </summary>
        public bool MessageReady
        {
            get { return m_MessageReady; }
        }

        VirtualDeviceCommandType IVirtualDeviceCommandProcessing.MessageCommandType
        {
            get
            {
                return m_CommandType;
            }
        }
    
        #endregion IVirtualDeviceCommandProcessing Interface
    }

    /// <summary>
    /// Virtual Device Command to acquire the value of a single ItemId
    /// </summary>
    public sealed class VirtualDeviceReadCommand : BaseVirtualDeviceCommandMessage, IVirtualDeviceCommandMessage
    {
        /// <summary>
        /// Priority is looked up from the item once, at construction.
        /// </summary>
        public VirtualDeviceReadCommand(ItemId item, VirtualDeviceResponse responseMethod)
            : base(item, VirtualDeviceCommandType.READ_ITEM, ItemPrioritization.Prioritization.GetPriority(item), responseMethod) { m_MessageReady = true; }

    }

    /// <summary>
    /// Reads an item as an input of a derived item. In the clock device this uses the same handler
    /// as a plain derived read.
    /// </summary>
    public sealed class VirtualDeviceReadDerivedDependencyCommand : BaseVirtualDeviceCommandMessage, IVirtualDeviceCommandMessage
    {
        public VirtualDeviceReadDerivedDependencyCommand(ItemId item, VirtualDeviceResponse responseMethod)
            : base(item, VirtualDeviceCommandType.READ_DERIVED_DEPENDENCY, ItemPrioritization.Prioritization.GetPriority(item), responseMethod) { m_MessageReady = true; }

    }
    /// <summary>
    /// Virtual Device Command to modify the configuration of a single ItemId
    /// </summary>
    public sealed class VirtualDeviceApplyCommand : BaseVirtualDeviceCommandMessage, IVirtualDeviceCommandMessage
    {
        public VirtualDeviceApplyCommand(ItemId item, VirtualDeviceResponse responseMethod, IComparable appliedSetting)
            : base(item, VirtualDeviceCommandType.APPLY_ITEM, ItemPrioritization.Prioritization.GetPriority(item), responseMethod)
        {
            // The parameter list holds a single entry, keyed by the item, with the requested
            // setting.
            m_ParameterList = new Dictionary<ItemId, IComparable>();
            m_ParameterList.Add(item, appliedSetting);
            m_MessageReady = true;
        }
    }

    public sealed class VirtualDeviceCommitCommand : BaseVirtualDeviceCommandMessage, IVirtualDeviceCommandMessage
    {
        public VirtualDeviceCommitCommand(ItemId item, VirtualDeviceResponse responseMethod, IComparable commitSetting)
            : base(item, VirtualDeviceCommandType.COMMIT_ITEM, ItemPrioritization.Prioritization.GetPriority(item), responseMethod)
        {
            m_ParameterList = new Dictionary<ItemId, IComparable>();
            m_ParameterList.Add(item, commitSetting);
            m_MessageReady = true;
        }
    }

    /// <summary>
    /// Virtual Device Command to initialize an Item prior to reading its value
    /// </summary>
    public sealed class VirtualDeviceInitCommand : BaseVirtualDeviceCommandMessage, IVirtualDeviceCommandMessage
    {
        public VirtualDeviceInitCommand(ItemId item, VirtualDeviceResponse responseMethod)
            : base(item, VirtualDeviceCommandType.INITIALIZE_ITEM, ItemPrioritization.Prioritization.GetPriority(item), responseMethod) { m_MessageReady = true; }
    }

    /// <summary>
    /// Virtual Device Command to read default value of an Item's per-platform setting
    /// </summary>
    public sealed class VirtualDeviceReadDefaultCommand : BaseVirtualDeviceCommandMessage, IVirtualDeviceCommandMessage
    {
        public VirtualDeviceReadDefaultCommand(ItemId item, VirtualDeviceResponse responseMethod)
            : base(item, VirtualDeviceCommandType.READ_ITEM_DEFAULT, ItemPrioritization.Prioritization.GetPriority(item), responseMethod) { m_MessageReady = true; }
    }

    /// <summary>
    /// Virtual Device Command to read boot value of an Item's per-platform setting
    /// </summary>
    public sealed class VirtualDeviceReadBootValueCommand : BaseVirtualDeviceCommandMessage, IVirtualDeviceCommandMessage
    {
        public VirtualDeviceReadBootValueCommand(ItemId item, VirtualDeviceResponse responseMethod)
            : base(item, VirtualDeviceCommandType.READ_ITEM_VALUE_AT_BOOT, ItemPrioritization.Prioritization.GetPriority(item), responseMethod) { m_MessageReady = true; }
    }

    /// <summary>
    /// Virtual Device Command to calculate a derived value
    /// </summary>
    public sealed class VirtualDeviceCalculateDerivedValueCommand : BaseVirtualDeviceCommandMessage, IVirtualDeviceCommandMessage
    {
        public VirtualDeviceCalculateDerivedValueCommand(ItemId item, 
            VirtualDeviceResponse responseMethod, 
            IDictionary<ItemId, IComparable> dependencyValues)
            : base(item, VirtualDeviceCommandType.CALCULATE_DERIVED_VALUE, ItemPrioritization.Prioritization.GetPriority(item), responseMethod) 
        {
            // The derived-item check runs before anything is stored, so a rejected item never
            // carries parameters.
            if (ItemIdUtil.GetItemType(item) != ItemType.DerivedItem)
                { throw new VirtualDeviceException("Attempting to create a VirtualDeviceCalculateDerivedValueCommand for an ItemId that isn't derived!"); }
            // The caller's dictionary is kept by reference, so later changes to it are seen by
            // this command.
            m_ParameterList = dependencyValues;
            m_MessageReady = true; 
        }
    }
    /// <summary>
    /// This is a value type with field-by-field default equality. Calling Assign on a copy, for
    /// example one read from a List indexer, changes only that copy.
    /// </summary>
    public struct CommandKey
    {
        public ItemId item;
        public VirtualDeviceCommandType commandType;

        public CommandKey(ItemId myItem, VirtualDeviceCommandType myType)
        {
            item = myItem;
            commandType = myType;
        }

        public void Assign(ItemId myItem, VirtualDeviceCommandType myType)
        {
            item = myItem;
            commandType = myType;
        }
    }
}
