using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Intel.PerfTune.Contracts;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.Metadata;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.ServerUtilities;
using Intel.Utilities;
using Unity;

namespace Intel.PerfTune.Knobs
{
    /// <summary>
    /// Loads the knob configuration and provides a interface for the knobs to access this configuration.
    /// </summary>
    public class KnobConfigurator : IKnobConfigurator
    {
        private Dictionary<KnobID, KnobConfiguration> m_configs = new Dictionary<KnobID, KnobConfiguration>();
        private bool initialized = false;
        private IMetadataManager metadataManager;

        /// <summary>
        /// Unity calls this after construction. The flag makes later calls no-ops once loading has
        /// completed.
        /// </summary>
        [InjectionMethod]
        public void Init()
        {
            if (!initialized)
            {
                metadataManager = IoC.Resolve<IMetadataManager>();

                XNamespace defaultNamespace = metadataManager.DefaultNamespace;
                
                // The knob configuration section of the metadata.
                XElement knobConfigSection = metadataManager.GetMetadataSection(defaultNamespace + "knobConfiguration").SingleOrDefault();
                // SingleOrDefault throws if the metadata holds more than one knobConfiguration
                // section. With none, the configurator still becomes initialized but empty, so
                // every GetConfiguration call throws.
                if ( knobConfigSection != null )
                {
                    // The section must contain a knobList element, or this throws.
                    IEnumerable<XElement> knobs = knobConfigSection.Element( defaultNamespace + "knobList" ).Elements( defaultNamespace + "knob" );

                    foreach ( XElement knob in knobs )
                    {
                        KnobConfiguration config = CreateKnobConfiguration( knob );
                        // Knob IDs must be unique. A duplicate makes Add throw, so Init stops with
                        // initialized still false.
                        m_configs.Add( config.ID, config );
                    }
                }

                initialized = true;
            }
        }

        private KnobConfiguration CreateKnobConfiguration( XElement knob )
        {
            var toRet = new KnobConfiguration();
            // The "id" and "categoryPath" attributes are required and throw when absent. Only
            // "monitorId" is optional.
            toRet.ID = new KnobID( knob.Attribute("id").Value );
            
            if ( knob.Attribute("monitorId") != null )
            {
                toRet.Monitor = new MonitorID(knob.Attribute("monitorId").Value);
            }

            toRet.Category = metadataManager.GetMetadataCategory( knob.Attribute( "categoryPath" ).Value );

            XNamespace defaultNamespace = metadataManager.DefaultNamespace;

            
            XElement properties = knob.Element( defaultNamespace + "properties" );
            if ( properties!=null )
            {
                //Different additional data for different knob type and we show them on the right panel
                foreach ( XElement prop in properties.Elements(defaultNamespace + "item") )
                {
                    // Item names must be unique within one knob, or Add throws.
                    toRet.Properties.Add(prop.Attribute( "name" ).Value, prop.Value);
                }
            }
            toRet.Metadata = metadataManager.ReadXmlMetadata( knob.Element( defaultNamespace + "metadata" ) );

            return toRet;
        }

        public KnobConfiguration GetConfiguration( KnobID id )
        {
            if( !initialized )
            {
                throw new InvalidOperationException( "KnobConfigurator is not initialized" );
            }

            KnobConfiguration toRet;

            // The stored configuration object itself is returned, so the metadata changes below
            // stay in it and are visible to every holder. They are rewritten with the same values
            // on each call.
            if ( m_configs.TryGetValue( id, out toRet ) )
            {
                // - by default the Host Clock for non RefClk platforms is changeable;
                //   if the system topology is not RefClk then the metadata for this Knob
                //   must defer the BootTimeChangeNecessary option (similar to the
                //   DdrFrequency Knob)
                // - at this time we use this hack because the reaction to this knob
                //   on the server side applies/commits the parameter differently 
                //   because it is a MSR Parameter (usually - PCI device configuration)
                if (id == new KnobID("HostClockFrequency") &&
                    IoC.Resolve<IMsrWrapper>().ProcessorFamily == ProcessorFamily.IntelXeonE5Family)
                {
                    // the reboot is only allowed (but not enforced) because the 
                    // parameter is applied based on CCE and we want the OS to
                    // be notified of the change of the refclk
                    toRet.Metadata["AllowForceReboot"] = bool.TrueString;

                    // refclk 
                    toRet.Metadata["Name"] = "Reference Clock";
                }

                // - the UncoreVoltage is renamed to SA Voltage
                if (id == new KnobID("UncoreVoltage") &&
                    IoC.Resolve<IMsrWrapper>().ProcessorFamily == ProcessorFamily.IntelXeonE5Family)
                {
                    // voltage for the S/A
                    toRet.Metadata["Name"] = "System Agent Voltage";
                }

                return toRet;
            }

            // Unknown IDs throw instead of returning null.
            string message = LogTools.Format("No knob configuration for KnobID({0})",id.ToString());
            LoggerBase<Logger>.TraceError( message );
            throw new NotSupportedException( message );
        }
    }
}
