/*
 * Maps ItemId values to four things: display text, the CLR type a value of that id is carried as,
 * a broad item category and a meter type. GetLocalizedItemIdString builds text from resource
 * format strings, filling in component names or computed index numbers. When no case matches, it
 * falls back to GetNonReservedName, which finds an enum member name by reflection. GetType,
 * GetItemType and GetMeterType work largely from integer ranges of the id value, so their answers
 * depend on the numeric layout of ItemId and must change with it. The class is static and keeps no
 * state, so calls can come in any order.
 */
#define CODE_ANALYSIS

using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Text;
using Properties = Intel.PerfTune.ServerUtilities.Properties;
using Intel.Utilities;

namespace Intel.PerfTune.CommonDefs
{
    /// <summary>
    /// Holds only static lookups. GetType, GetItemType and GetMeterType repeat the same bounds: 162
    /// to 175, 176 to 210 and 211 to 230. Editing one set of bounds without the others would make
    /// an id a monitor for one method and something else for another.
    /// </summary>
    public static class ItemIdUtil
    {
        /// <summary>
        /// Finds a member name for item_id by reading every public static field of ItemId through
        /// reflection, which for an enum are exactly its declared members. It keeps the names whose
        /// boxed value equals item_id. Several names can match because enum members may share a
        /// value. Reflection runs on every call, so this is the slow path; GetLocalizedItemIdString
        /// reaches it only from its default branch.
        /// </summary>
        public static string GetNonReservedName(ItemId item_id)
        {
            // An item has several names (RESERVED_ range bounds, names other parts use); its own name
            // is the first declared one that is not RESERVED_.
            var names = typeof(ItemId).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => item_id.Equals(f.GetValue(null))).Select(f => f.Name).ToList();
            // The prefix filter drops any name starting with RESERVED, so a value declared both as
            // a reserved range bound and as an ordinary member yields the ordinary name. If
            // several ordinary names share the value, the first one in GetFields order wins.
            var result = names.FirstOrDefault(n => !n.StartsWith("RESERVED"));
            // Fallbacks, in order: a value that only has reserved names returns the first of them.
            // A value with no declared name leaves names empty, and Enum.GetName also returns null
            // for such a value, so the method returns null. For example, an id made by casting an
            // integer no member uses gives null here and an empty string from
            // GetLocalizedItemIdString.
            return result ?? names.FirstOrDefault() ?? Enum.GetName(typeof(ItemId), item_id);
        }

        /// <summary>
        /// Convenience overload that never logs a missing translation; callers that want the miss
        /// logged call the two-argument form with true.
        /// </summary>
        public static string GetLocalizedItemIdString(ItemId item_id)
        {
            return GetLocalizedItemIdString(item_id, false);
        }
        
        /// <summary>
        /// SuppressMessageAttribute is conditional on the CODE_ANALYSIS symbol. The #define at the
        /// top of the file sets that symbol, so these attributes stay in the compiled metadata
        /// where analysis tools can see them.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmaintainableCode")]
        public static string GetLocalizedItemIdString(ItemId item_id,
            bool log_errors)
        {
            // Collects the final text. Every case, the default included, appends to it exactly
            // once, and its contents are what the method returns.
            StringBuilder item_name = new StringBuilder();
            // Scratch builder used only by the processor voltage monitor case. That case must
            // format the component name first and then nest the result inside the monitor format.
            var str_builder = new StringBuilder();
            // C# rejects two case labels with the same value, so every label here is a distinct
            // id, the RESERVED_ range starts included, and each gets its own text. Most cases
            // either append a plain resource string or fill a one-placeholder format with a
            // component name. Ids that match no label go to the default branch.
            switch (item_id)
            {
                // AppendFormat with no argument still parses the resource as a composite format. A
                // text holding a {0} placeholder would throw FormatException, and literal braces
                // in any of these resources must be written as {{ and }}.
                case (ItemId.RESERVED_ITEM_START):
                    item_name.AppendFormat(Properties.Resources.ItemId_PROCESSOR_MULTIPLIER);
                    break;
                case (ItemId.HOST_CLOCK_FREQUENCY):
                    item_name.AppendFormat(Properties.Resources.ItemId_HOST_CLOCK_FREQUENCY);
                    break;
                case (ItemId.REFERENCE_FREQUENCY):
                    item_name.AppendFormat(Properties.Resources.ItemId_REFERENCE_FREQUENCY);
                    break;
                case (ItemId.PCIE_FREQUENCY):
                    item_name.AppendFormat(Properties.Resources.ItemId_PCIE_FREQUENCY);
                    break;
                case (ItemId.PCI_FREQUENCY):
                    item_name.AppendFormat(Properties.Resources.ItemId_PCI_FREQUENCY);
                    break;
                case (ItemId.MEMORY_FREQUENCY):
                    item_name.AppendFormat(Properties.Resources.ItemId_MEMORY_FREQUENCY);
                    break;
                case (ItemId.TCL):
                    item_name.AppendFormat(Properties.Resources.ItemId_TCL);
                    break;
                case (ItemId.TRCD):
                    item_name.AppendFormat(Properties.Resources.ItemId_TRCD);
                    break;
                case (ItemId.TRP):
                    item_name.AppendFormat(Properties.Resources.ItemId_TRP);
                    break;
                case (ItemId.TRAS):
                    item_name.AppendFormat(Properties.Resources.ItemId_TRAS);
                    break;
                case (ItemId.MEM_COMMANDS_PER_CLOCK):
                    item_name.AppendFormat(Properties.Resources.ItemId_MEM_COMMANDS_PER_CLOCK);
                    break;
                case (ItemId.TWR):
                    item_name.AppendFormat(Properties.Resources.ItemId_TWR);
                    break;
                case (ItemId.STATIC_TRD):
                    item_name.AppendFormat(Properties.Resources.ItemId_STATIC_TRD);
                    break;
                // The reserved start of the voltage range is labelled as the CPU voltage through
                // the shared xx_VOLTAGE format. The FSB, MCH, memory and ICH cases below fill the
                // same format with their own component text.
                case (ItemId.RESERVED_ITEM_VOLTAGE_START):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLTAGE,
                        Properties.Resources.Component_CPU);
                    break;
                case (ItemId.DYNAMIC_CPU_VOLTAGE_OFFSET):
                    item_name.AppendFormat(Properties.Resources.ItemId_DYNAMIC_CPU_VOLTAGE_OFFSET);
                    break;
                case (ItemId.FSB_VOLTAGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLTAGE,
                        Properties.Resources.Component_FSB);
                    break;
                case (ItemId.MCH_VOLTAGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLTAGE,
                        Properties.Resources.Component_MCH);
                    break;
                case (ItemId.MEMORY_VOLTAGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLTAGE,
                        Properties.Resources.Component_MEM);
                    break;
                case (ItemId.ICH_VOLTAGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLTAGE,
                        Properties.Resources.Component_ICH);
                    break;
                // All turbo mode settings share the xx_TURBO_MODE format, whose placeholder takes
                // a per-setting ItemId_ resource rather than a component name. Changing that one
                // format's wording changes every turbo label at once.
                case (ItemId.TURBO_MODE_ENABLE):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TURBO_MODE,
                        Properties.Resources.ItemId_TURBO_MODE_ENABLE);
                    break;
                case (ItemId.TURBO_MODE_CURRENT_MAX):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TURBO_MODE,
                        Properties.Resources.ItemId_TURBO_MODE_CURRENT_MAX);
                    break;
                case (ItemId.TURBO_MODE_CURRENT_LIMITER):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TURBO_MODE,
                        Properties.Resources.ItemId_TURBO_MODE_CURRENT_LIMITER);
                    break;
                case (ItemId.TURBO_MODE_POWER_MAX):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TURBO_MODE,
                        Properties.Resources.ItemId_TURBO_MODE_POWER_MAX);
                    break;
                case (ItemId.TURBO_MODE_ONE_CORE_MAX_RATIO):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TURBO_MODE,
                        Properties.Resources.ItemId_TURBO_MODE_ONE_CORE_MAX_RATIO);
                    break;
                case (ItemId.TURBO_MODE_TWO_CORE_MAX_RATIO):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TURBO_MODE,
                        Properties.Resources.ItemId_TURBO_MODE_TWO_CORE_MAX_RATIO);
                    break;
                case (ItemId.TURBO_MODE_THREE_CORE_MAX_RATIO):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TURBO_MODE,
                        Properties.Resources.ItemId_TURBO_MODE_THREE_CORE_MAX_RATIO);
                    break;
                case (ItemId.TURBO_MODE_FOUR_CORE_MAX_RATIO):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TURBO_MODE,
                        Properties.Resources.ItemId_TURBO_MODE_FOUR_CORE_MAX_RATIO);
                    break;
                case (ItemId.TURBO_MODE_FIVE_CORE_MAX_RATIO):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TURBO_MODE,
                        Properties.Resources.ItemId_TURBO_MODE_FIVE_CORE_MAX_RATIO);
                    break;
                case (ItemId.TURBO_MODE_SIX_CORE_MAX_RATIO):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TURBO_MODE,
                        Properties.Resources.ItemId_TURBO_MODE_SIX_CORE_MAX_RATIO);
                    break;
                case (ItemId.MEMORY_MULTIPLIER):
                    item_name.AppendFormat(Properties.Resources.ItemId_MEMORY_MULTIPLIER);
                    break;
                // These fill xx_VOLTAGE with ItemId_ resources instead of the Component_ resources
                // used by the earlier voltage cases. The outer format is the same; only the
                // inserted word comes from a different set of resources.
                case (ItemId.UNCORE_VOLTAGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLTAGE,
                        Properties.Resources.ItemId_UNCORE_VOLTAGE);
                    break;
                case (ItemId.QPI_VOLTAGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLTAGE,
                        Properties.Resources.ItemId_QPI_VOLTAGE);
                    break;
                case (ItemId.IOH_VOLTAGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLTAGE,
                        Properties.Resources.ItemId_IOH_VOLTAGE);
                    break;
                case (ItemId.PLL_SWITCH):
                    item_name.AppendFormat(Properties.Resources.ItemId_PLL_SWITCH);
                    break;
                case (ItemId.QPI_MULTIPLIER):
                    item_name.AppendFormat(Properties.Resources.ItemId_QPI_MULTIPLIER);
                    break;
                case (ItemId.UNCORE_MULTIPLIER):
                    item_name.AppendFormat(Properties.Resources.ItemId_UNCORE_MULTIPLIER);
                    break;
                case (ItemId.TRFC):
                    item_name.AppendFormat(Properties.Resources.ItemId_TRFC);
                    break;
                case (ItemId.TRRD):
                    item_name.AppendFormat(Properties.Resources.ItemId_TRRD);
                    break;
                case (ItemId.TWTR):
                    item_name.AppendFormat(Properties.Resources.ItemId_TWTR);
                    break;
                case (ItemId.TRTP):
                    item_name.AppendFormat(Properties.Resources.ItemId_TRTP);
                    break;
                // The reserved start and the seven manual fan controller ids share one body. The
                // number shown is the id's distance from RESERVED_ITEM_FANCONTROLLER_START, padded
                // to two digits by the D2 format. The start itself gives 0, shown as 00; an id
                // three above the start gives 3, shown as 03. The label therefore follows the enum
                // values, and renumbering that range changes the text.
                case (ItemId.RESERVED_ITEM_FANCONTROLLER_START):
                case (ItemId.FANCONTROLLER_01_DC_MANUAL):
                case (ItemId.FANCONTROLLER_02_DC_MANUAL):
                case (ItemId.FANCONTROLLER_03_DC_MANUAL):
                case (ItemId.FANCONTROLLER_04_DC_MANUAL):
                case (ItemId.FANCONTROLLER_05_DC_MANUAL):
                case (ItemId.FANCONTROLLER_06_DC_MANUAL):
                case (ItemId.FANCONTROLLER_07_DC_MANUAL):
                    item_name.AppendFormat(Properties.Resources.ItemId_FANCONTROLLER_xx_DC_MANUAL,
                        ((int)item_id - (int)ItemId.RESERVED_ITEM_FANCONTROLLER_START).ToString("D2"));
                    break;
                // Same offset scheme as the manual block, but measured from
                // RESERVED_ITEM_FANCONTROLLER_DC_MIN_START, so each fan block numbers its
                // controllers independently of the others.
                case (ItemId.RESERVED_ITEM_FANCONTROLLER_DC_MIN_START):
                case (ItemId.FANCONTROLLER_01_DC_MIN):
                case (ItemId.FANCONTROLLER_02_DC_MIN):
                case (ItemId.FANCONTROLLER_03_DC_MIN):
                case (ItemId.FANCONTROLLER_04_DC_MIN):
                case (ItemId.FANCONTROLLER_05_DC_MIN):
                case (ItemId.FANCONTROLLER_06_DC_MIN):
                case (ItemId.FANCONTROLLER_07_DC_MIN):
                    item_name.AppendFormat(Properties.Resources.ItemId_FANCONTROLLER_xx_DC_MIN,
                        ((int)item_id - (int)ItemId.RESERVED_ITEM_FANCONTROLLER_DC_MIN_START).ToString("D2"));
                    break;
                // Offsets here are taken from RESERVED_ITEM_FANCONTROLLER_DC_MAX_START.
                // Subtracting another block's start would shift every number shown by the distance
                // between the two starts.
                case (ItemId.RESERVED_ITEM_FANCONTROLLER_DC_MAX_START):
                case (ItemId.FANCONTROLLER_01_DC_MAX):
                case (ItemId.FANCONTROLLER_02_DC_MAX):
                case (ItemId.FANCONTROLLER_03_DC_MAX):
                case (ItemId.FANCONTROLLER_04_DC_MAX):
                case (ItemId.FANCONTROLLER_05_DC_MAX):
                case (ItemId.FANCONTROLLER_06_DC_MAX):
                case (ItemId.FANCONTROLLER_07_DC_MAX):
                    item_name.AppendFormat(Properties.Resources.ItemId_FANCONTROLLER_xx_DC_MAX,
                        ((int)item_id - (int)ItemId.RESERVED_ITEM_FANCONTROLLER_DC_MAX_START).ToString("D2"));
                    break;
                // The off-mode block follows the same scheme from its own reserved start. GetType
                // gives these ids bool while the other three fan blocks are float.
                case (ItemId.RESERVED_ITEM_FANCONTROLLER_OFFMODE_START):
                case (ItemId.FANCONTROLLER_01_OFFMODE):
                case (ItemId.FANCONTROLLER_02_OFFMODE):
                case (ItemId.FANCONTROLLER_03_OFFMODE):
                case (ItemId.FANCONTROLLER_04_OFFMODE):
                case (ItemId.FANCONTROLLER_05_OFFMODE):
                case (ItemId.FANCONTROLLER_06_OFFMODE):
                case (ItemId.FANCONTROLLER_07_OFFMODE):
                    item_name.AppendFormat(Properties.Resources.ItemId_FANCONTROLLER_xx_OFFMODE,
                        ((int)item_id - (int)ItemId.RESERVED_ITEM_FANCONTROLLER_OFFMODE_START).ToString("D2"));
                    break;
                // The reserved start of the temperature setting range uses the unknown or other
                // component. Each named id after it fills the same ALLON format with its own
                // component. The HCTA_MIN and HCTA_RANGE blocks below repeat this pattern, each
                // with its own format.
                case (ItemId.RESERVED_ITEM_TEMP_START):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_ALLON,
                        Properties.Resources.Component_UNKNOWN_OTHER);
                    break;
                case (ItemId.TEMP_CPU_CORE_ALLON):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_ALLON,
                        Properties.Resources.Component_CPU_CORE);
                    break;
                case (ItemId.TEMP_CPU_DIE_ALLON):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_ALLON,
                        Properties.Resources.Component_CPU_DIE);
                    break;
                case (ItemId.TEMP_ICH_ALLON):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_ALLON, Properties.Resources.Component_ICH);
                    break;
                case (ItemId.TEMP_MCH_ALLON):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_ALLON, Properties.Resources.Component_MCH);
                    break;
                case (ItemId.TEMP_VR_ALLON):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_ALLON, Properties.Resources.Component_VR);
                    break;
                case (ItemId.TEMP_MEM_ALLON):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_ALLON, Properties.Resources.Component_MEM);
                    break;
                case (ItemId.TEMP_MOBO_AMBIENT_ALLON):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_ALLON,
                        Properties.Resources.Component_MOBO_AMBIENT);
                    break;
                case (ItemId.TEMP_SYS_AMBIENT_ALLON):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_ALLON,
                        Properties.Resources.Component_SYS_AMBIENT);
                    break;
                case (ItemId.TEMP_CPU_INLET_ALLON):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_ALLON,
                        Properties.Resources.Component_CPU_INLET);
                    break;
                case (ItemId.TEMP_SYS_INLET_ALLON):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_ALLON,
                        Properties.Resources.Component_SYS_INLET);
                    break;
                case (ItemId.TEMP_SYS_OUTLET_ALLON):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_ALLON,
                        Properties.Resources.Component_SYS_OUTLET);
                    break;
                case (ItemId.TEMP_PSU_ALLON):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_ALLON, Properties.Resources.Component_PSU);
                    break;
                case (ItemId.TEMP_PSU_INLET_ALLON):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_ALLON,
                        Properties.Resources.Component_PSU_INLET);
                    break;
                case (ItemId.TEMP_PSU_OUTLET_ALLON):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_ALLON,
                        Properties.Resources.Component_PSU_OUTLET);
                    break;
                case (ItemId.TEMP_HDD_ALLON):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_ALLON, Properties.Resources.Component_HDD);
                    break;
                case (ItemId.TEMP_GPU_ALLON):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_ALLON, Properties.Resources.Component_GPU);
                    break;
                case (ItemId.RESERVED_ITEM_TEMP_HCTA_START):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_MIN,
                        Properties.Resources.Component_UNKNOWN_OTHER);
                    break;
                case (ItemId.TEMP_CPU_CORE_HCTA_MIN):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_MIN,
                        Properties.Resources.Component_CPU_CORE);
                    break;
                case (ItemId.TEMP_CPU_DIE_HCTA_MIN):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_MIN,
                        Properties.Resources.Component_CPU_DIE);
                    break;
                case (ItemId.TEMP_ICH_HCTA_MIN):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_MIN, Properties.Resources.Component_ICH);
                    break;
                case (ItemId.TEMP_MCH_HCTA_MIN):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_MIN, Properties.Resources.Component_MCH);
                    break;
                case (ItemId.TEMP_VR_HCTA_MIN):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_MIN, Properties.Resources.Component_VR);
                    break;
                case (ItemId.TEMP_MEM_HCTA_MIN):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_MIN, Properties.Resources.Component_MEM);
                    break;
                case (ItemId.TEMP_MOBO_AMBIENT_HCTA_MIN):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_MIN,
                        Properties.Resources.Component_MOBO_AMBIENT);
                    break;
                case (ItemId.TEMP_SYS_AMBIENT_HCTA_MIN):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_MIN,
                        Properties.Resources.Component_SYS_AMBIENT);
                    break;
                case (ItemId.TEMP_CPU_INLET_HCTA_MIN):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_MIN,
                        Properties.Resources.Component_CPU_INLET);
                    break;
                case (ItemId.TEMP_SYS_INLET_HCTA_MIN):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_MIN,
                        Properties.Resources.Component_SYS_INLET);
                    break;
                case (ItemId.TEMP_SYS_OUTLET_HCTA_MIN):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_MIN,
                        Properties.Resources.Component_SYS_OUTLET);
                    break;
                case (ItemId.TEMP_PSU_HCTA_MIN):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_MIN, Properties.Resources.Component_PSU);
                    break;
                case (ItemId.TEMP_PSU_INLET_HCTA_MIN):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_MIN,
                        Properties.Resources.Component_PSU_INLET);
                    break;
                case (ItemId.TEMP_PSU_OUTLET_HCTA_MIN):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_MIN,
                        Properties.Resources.Component_PSU_OUTLET);
                    break;
                case (ItemId.TEMP_HDD_HCTA_MIN):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_MIN, Properties.Resources.Component_HDD);
                    break;
                case (ItemId.TEMP_GPU_HCTA_MIN):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_MIN, Properties.Resources.Component_GPU);
                    break;


                case (ItemId.RESERVED_ITEM_TEMP_HCTA_RANGE_START):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_RANGE,
                        Properties.Resources.Component_UNKNOWN_OTHER);
                    break;
                case (ItemId.TEMP_CPU_CORE_HCTA_RANGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_RANGE,
                        Properties.Resources.Component_CPU_CORE);
                    break;
                case (ItemId.TEMP_CPU_DIE_HCTA_RANGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_RANGE,
                        Properties.Resources.Component_CPU_DIE);
                    break;
                case (ItemId.TEMP_ICH_HCTA_RANGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_RANGE, Properties.Resources.Component_ICH);
                    break;
                case (ItemId.TEMP_MCH_HCTA_RANGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_RANGE, Properties.Resources.Component_MCH);
                    break;
                case (ItemId.TEMP_VR_HCTA_RANGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_RANGE, Properties.Resources.Component_VR);
                    break;
                case (ItemId.TEMP_MEM_HCTA_RANGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_RANGE, Properties.Resources.Component_MEM);
                    break;
                case (ItemId.TEMP_MOBO_AMBIENT_HCTA_RANGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_RANGE,
                        Properties.Resources.Component_MOBO_AMBIENT);
                    break;
                case (ItemId.TEMP_SYS_AMBIENT_HCTA_RANGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_RANGE,
                        Properties.Resources.Component_SYS_AMBIENT);
                    break;
                case (ItemId.TEMP_CPU_INLET_HCTA_RANGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_RANGE,
                        Properties.Resources.Component_CPU_INLET);
                    break;
                case (ItemId.TEMP_SYS_INLET_HCTA_RANGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_RANGE,
                        Properties.Resources.Component_SYS_INLET);
                    break;
                case (ItemId.TEMP_SYS_OUTLET_HCTA_RANGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_RANGE,
                        Properties.Resources.Component_SYS_OUTLET);
                    break;
                case (ItemId.TEMP_PSU_HCTA_RANGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_RANGE, Properties.Resources.Component_PSU);
                    break;
                case (ItemId.TEMP_PSU_INLET_HCTA_RANGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_RANGE,
                        Properties.Resources.Component_PSU_INLET);
                    break;
                case (ItemId.TEMP_PSU_OUTLET_HCTA_RANGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_RANGE,
                        Properties.Resources.Component_PSU_OUTLET);
                    break;
                case (ItemId.TEMP_HDD_HCTA_RANGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_RANGE, Properties.Resources.Component_HDD);
                    break;
                case (ItemId.TEMP_GPU_HCTA_RANGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_TEMP_xx_HCTA_RANGE, Properties.Resources.Component_GPU);
                    break;
                // The reserved start of the derived range carries the CPU speed monitor text. The
                // other speed monitors each take a plain resource string with no placeholder.
                case (ItemId.RESERVED_DERIVED_START):
                    item_name.AppendFormat(Properties.Resources.ItemId_CPU_SPEED_MONITOR);
                    break;
                case (ItemId.MAX_TURBO_SPEED_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_MAX_TURBO_SPEED_MONITOR);
                    break;
                case (ItemId.SYSTEM_BUS_SPEED_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_SYSTEM_BUS_SPEED_MONITOR);
                    break;
                case (ItemId.MEMORY_FREQUENCY_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_MEMORY_FREQUENCY_MONITOR);
                    break;
                case (ItemId.PCI_FREQUENCY_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_PCI_FREQUENCY_MONITOR);
                    break;
                case (ItemId.QPI_FREQUENCY_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_QPI_FREQUENCY_MONITOR);
                    break;
                case (ItemId.UNCORE_SPEED_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_UNCORE_SPEED_MONITOR);
                    break;
                // The monitor blocks from here follow one pattern: the reserved start gets the
                // unknown or other component, and the named ids fill one shared monitor format.
                // Hard drive speed also uses the fan speed format, with the HDD component.
                case (ItemId.RESERVED_MONITOR_START):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_FAN_SPEED_MONITOR,
                        Properties.Resources.Component_UNKNOWN_OTHER);
                    break;
                case (ItemId.CPU_FAN_SPEED_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_FAN_SPEED_MONITOR,
                        Properties.Resources.Component_CPU);
                    break;
                case (ItemId.CPU_AND_SYSTEM_FAN_SPEED_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_FAN_SPEED_MONITOR,
                        Properties.Resources.Component_CPU_AND_SYSTEM);
                    break;
                case (ItemId.MCH_FAN_SPEED_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_FAN_SPEED_MONITOR,
                        Properties.Resources.Component_MCH);
                    break;
                case (ItemId.VR_FAN_SPEED_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_FAN_SPEED_MONITOR,
                        Properties.Resources.Component_VR);
                    break;
                case (ItemId.CHASSIS_COOLING_FAN_SPEED_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_FAN_SPEED_MONITOR,
                        Properties.Resources.Component_CHASSIS_COOLING);
                    break;
                case (ItemId.CHASSIS_INLET_FAN_SPEED_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_FAN_SPEED_MONITOR,
                        Properties.Resources.Component_CHASSIS_INLET);
                    break;
                case (ItemId.CHASSIS_OUTLET_FAN_SPEED_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_FAN_SPEED_MONITOR,
                        Properties.Resources.Component_CHASSIS_OUTLET);
                    break;
                case (ItemId.PSU_FAN_SPEED_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_FAN_SPEED_MONITOR,
                        Properties.Resources.Component_PSU);
                    break;
                case (ItemId.PSU_INLET_FAN_SPEED_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_FAN_SPEED_MONITOR,
                        Properties.Resources.Component_PSU_INLET);
                    break;
                case (ItemId.PSU_OUTLET_FAN_SPEED_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_FAN_SPEED_MONITOR,
                        Properties.Resources.Component_PSU_OUTLET);
                    break;
                case (ItemId.HARD_DRIVE_SPEED_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_FAN_SPEED_MONITOR,
                        Properties.Resources.Component_HDD);
                    break;
                case (ItemId.GPU_FAN_SPEED_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_FAN_SPEED_MONITOR,
                        Properties.Resources.Component_GPU);
                    break;
                case (ItemId.AUX_FAN_SPEED_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_FAN_SPEED_MONITOR,
                        Properties.Resources.Component_AUX);
                    break;
                case (ItemId.RESERVED_MONITOR_TEMPERATURE_START):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR,
                        Properties.Resources.Component_UNKNOWN_OTHER);
                    break;
                case (ItemId.CPU_CORE_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR,
                        Properties.Resources.Component_CPU_CORE);
                    break;
                case (ItemId.CPU_CORE2_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR,
                        Properties.Resources.Component_CPU_CORE2);
                    break;
                case (ItemId.CPU_CORE3_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR,
                        Properties.Resources.Component_CPU_CORE3);
                    break;
                case (ItemId.CPU_CORE4_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR,
                        Properties.Resources.Component_CPU_CORE4);
                    break;
                case (ItemId.CPU_DIE_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR,
                        Properties.Resources.Component_CPU_DIE);
                    break;
                case (ItemId.ICH_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR, Properties.Resources.Component_ICH);
                    break;
                case (ItemId.MCH_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR, Properties.Resources.Component_MCH);
                    break;
                case (ItemId.VR_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR, Properties.Resources.Component_VR);
                    break;
                case (ItemId.MEM_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR, Properties.Resources.Component_MEM);
                    break;
                case (ItemId.MEM2_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR, Properties.Resources.Component_MEM2);
                    break;
                case (ItemId.MEM3_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR, Properties.Resources.Component_MEM3);
                    break;
                case (ItemId.MEM4_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR, Properties.Resources.Component_MEM4);
                    break;
                case (ItemId.MEM5_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR, Properties.Resources.Component_MEM5);
                    break;
                case (ItemId.MEM6_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR, Properties.Resources.Component_MEM6);
                    break;
                case (ItemId.MEM7_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR, Properties.Resources.Component_MEM7);
                    break;
                case (ItemId.MEM8_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR, Properties.Resources.Component_MEM8);
                    break;
                case (ItemId.MOBO_AMBIENT_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR,
                        Properties.Resources.Component_MOBO_AMBIENT);
                    break;
                case (ItemId.SKIN_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR, Properties.Resources.Component_SKIN);
                    break;
                case (ItemId.SYS_AMBIENT_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR,
                        Properties.Resources.Component_SYS_AMBIENT);
                    break;
                // SYS_AMBIENT2 through SYS_AMBIENT4 insert the same SYS_AMBIENT component as
                // SYS_AMBIENT_TEMPERATURE_MONITOR, so these four ids produce identical labels. The
                // CPU core and memory monitors above instead each have a numbered component
                // string.
                case (ItemId.SYS_AMBIENT2_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR,
                        Properties.Resources.Component_SYS_AMBIENT);
                    break;
                case (ItemId.SYS_AMBIENT3_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR,
                        Properties.Resources.Component_SYS_AMBIENT);
                    break;
                case (ItemId.SYS_AMBIENT4_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR,
                        Properties.Resources.Component_SYS_AMBIENT);
                    break;
                case (ItemId.CPU_INLET_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR,
                        Properties.Resources.Component_CPU_INLET);
                    break;
                case (ItemId.SYS_INLET_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR,
                        Properties.Resources.Component_SYS_INLET);
                    break;
                case (ItemId.SYS_OUTLET_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR,
                        Properties.Resources.Component_SYS_OUTLET);
                    break;
                case (ItemId.PSU_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR, Properties.Resources.Component_PSU);
                    break;
                case (ItemId.PSU_INLET_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR,
                        Properties.Resources.Component_PSU_INLET);
                    break;
                case (ItemId.PSU_OUTLET_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR,
                        Properties.Resources.Component_PSU_OUTLET);
                    break;
                case (ItemId.HDD_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR, Properties.Resources.Component_HDD);
                    break;
                case (ItemId.GPU_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR, Properties.Resources.Component_GPU);
                    break;
                case (ItemId.OPTICAL_DISKDRIVE_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR,
                        Properties.Resources.Component_OPTICAL_DISKDRIVE);
                    break;
                case (ItemId.PCMCIA_SLOT_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR,
                        Properties.Resources.Component_PCMCIA);
                    break;
                case (ItemId.PCH_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR, Properties.Resources.Component_PCH);
                    break;
                case (ItemId.BATTERY_TEMPERATURE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_TEMPERATURE_MONITOR,
                        Properties.Resources.Component_BATTERY);
                    break;
                // Rail monitors use their own xx_VOLT_RAIL_MONITOR format, separate from the
                // xx_VOLTAGE_MONITOR format used by the cases that follow.
                case (ItemId.POS_12_VOLT_RAIL_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLT_RAIL_MONITOR,
                        Properties.Resources.Component_POS_12_VOLT);
                    break;
                case (ItemId.NEG_12_VOLT_RAIL_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLT_RAIL_MONITOR,
                        Properties.Resources.Component_NEG_12_VOLT);
                    break;
                case (ItemId.POS_5_VOLT_RAIL_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLT_RAIL_MONITOR,
                        Properties.Resources.Component_POS_5_VOLT);
                    break;
                case (ItemId.POS_5_VOLT_BACKUP_RAIL_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLT_RAIL_MONITOR,
                        Properties.Resources.Component_POS_5_VOLT_BACKUP);
                    break;
                case (ItemId.NEG_5_VOLT_RAIL_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLT_RAIL_MONITOR,
                        Properties.Resources.Component_NEG_5_VOLT);
                    break;
                case (ItemId.POS_3_3_VOLT_RAIL_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLT_RAIL_MONITOR,
                        Properties.Resources.Component_POS_3_3_VOLT);
                    break;
                case (ItemId.POS_2_5_VOLT_RAIL_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLT_RAIL_MONITOR,
                        Properties.Resources.Component_POS_2_5_VOLT);
                    break;
                case (ItemId.POS_1_5_VOLT_RAIL_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLT_RAIL_MONITOR,
                        Properties.Resources.Component_POS_1_5_VOLT);
                    break;
                // The four processor voltage monitors share one body that derives the processor
                // number from the id value by subtracting 220. An id of value 221 would read 1 and
                // one of 224 would read 4. The number first fills Component_PROC_xx in
                // str_builder, and that text then fills ItemId_xx_VOLTAGE_MONITOR.
                case (ItemId.PROC1_VOLTAGE_MONITOR):
                case (ItemId.PROC2_VOLTAGE_MONITOR):
                case (ItemId.PROC3_VOLTAGE_MONITOR):
                case (ItemId.PROC4_VOLTAGE_MONITOR):
                    // Plain ToString adds no padding, unlike the D2 used for the fan controllers,
                    // so a result of 1 shows as 1, not 01.
                    str_builder.AppendFormat(Properties.Resources.Component_PROC_xx,
                        ((int) item_id - 220).ToString());
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLTAGE_MONITOR, str_builder.ToString());
                    break;
                case (ItemId.PSU_INPUT_VOLTAGE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLTAGE_MONITOR,
                        Properties.Resources.Component_PSU_INPUT);
                    break;
                case (ItemId.MCH_VOLTAGE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLTAGE_MONITOR, Properties.Resources.Component_MCH);
                    break;
                case (ItemId.IOH_VOLTAGE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLTAGE_MONITOR, Properties.Resources.Component_IOH);
                    break;
                case (ItemId.STANDBY3_3_VOLTAGE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLTAGE_MONITOR,
                        Properties.Resources.Component_Standby3_3);
                    break;
                case (ItemId.UNCORE_VOLTAGE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLTAGE_MONITOR,
                        Properties.Resources.Component_UNCORE_VOLT);
                    break;
                case (ItemId.THERMAL_MODE):
                    item_name.AppendFormat(Properties.Resources.ItemId_THERMAL_MODE);
                    break;
                case (ItemId.NON_TURBO_SPEED_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_MAX_NON_TURBO_CPU_MONITOR);
                    break;
                case (ItemId.PCH_VOLTAGE):
                    item_name.AppendFormat(Properties.Resources.ItemId_PCH_VOLTAGE);
                    break;
                case (ItemId.TFAW):
                    item_name.AppendFormat(Properties.Resources.ItemId_TFAW);
                    break;
                case (ItemId.TRC):
                    item_name.AppendFormat(Properties.Resources.ItemId_TRC);
                    break;

                case (ItemId.EIST_ENABLE):
                    item_name.AppendFormat(Properties.Resources.ItemId_EIST_ENABLE);
                    break;
                case (ItemId.INTERNAL_PLL_OVERVOLTAGE):
                    // This label is a fixed literal, so it reads the same in every UI culture,
                    // unlike the resource-based labels around it. Passing it through AppendFormat
                    // is harmless because it contains no braces.
                    item_name.AppendFormat("Internal PLL Overvoltage");
                    break;
                case (ItemId.PCH_VOLTAGE_MONITOR):
                    item_name.AppendFormat(Properties.Resources.ItemId_xx_VOLTAGE_MONITOR, Properties.Resources.Component_PCH);
                    break;
                // Any id that matches no label ends up with an enum member name instead of
                // translated text.
                default:
                    // GetNonReservedName can return null for a value with no declared name.
                    // StringBuilder.Append ignores null, so the method then returns an empty
                    // string.
                    item_name.Append(GetNonReservedName(item_id));

                    // Logging happens only on request and after the fallback name is appended, so
                    // the caller gets the same string whether or not the miss is logged.
                    if (log_errors)
                    {
                        ExceptionHandling.Log(EventLogEntryType.Error,
                            string.Format("Unable to find localized string for {0}.", item_id.ToString()));
                    }
                    break;
            }

            return item_name.ToString();
        }

        //Maps the ItemId to the System.Type it is represented as
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public static Type GetType(ItemId item)
        {
            // Range checks run before the switch, and the first match returns. An id inside any of
            // these ranges gets its type here and never reaches the switch, even if a case below
            // also lists it. The four fan controller ranges run from each reserved start to its 07
            // member. The DC max, min and manual ranges give float; the off-mode range gives bool.
            if (ItemId.RESERVED_ITEM_FANCONTROLLER_DC_MAX_START <= item && item <= ItemId.FANCONTROLLER_07_DC_MAX)
                return typeof (float);
            if (ItemId.RESERVED_ITEM_FANCONTROLLER_DC_MIN_START <= item && item <= ItemId.FANCONTROLLER_07_DC_MIN)
                return typeof (float);
            if (ItemId.RESERVED_ITEM_FANCONTROLLER_START <= item && item <= ItemId.FANCONTROLLER_07_DC_MANUAL)
                return typeof (float);
            if (ItemId.RESERVED_ITEM_FANCONTROLLER_OFFMODE_START <= item && item <= ItemId.FANCONTROLLER_07_OFFMODE)
                return typeof (bool);
            // The checks from here on use raw integer bounds instead of enum names, so they follow
            // the numeric layout of ItemId. The three float checks at 103 to 119, 120 to 136 and
            // 137 to 153 together cover 103 to 153 with no gap. For example, a value of 130 fails
            // the first and matches the second, returning float.
            if (120 <= (int) item && (int) item <= 136)
                return typeof (float);
            if (137 <= (int) item && (int) item <= 153)
                return typeof (float);
            if (103 <= (int) item && (int) item <= 119)
                return typeof (float);
            // Values 162 to 175 return ushort; GetMeterType treats the same span as fan speed
            // meters. Because this check comes first, any id in this span returns ushort here,
            // even one the switch lists under int.
            if (162 <= (int) item && (int) item <= 175)
                return typeof (ushort);
            // Values 176 to 210 and 211 to 230 both give float. They match the temperature and
            // voltage spans of GetMeterType, and together with 162 to 175 they form the 162 to 230
            // monitoring span of GetItemType.
            if (176 <= (int) item && (int) item <= 210)
                return typeof (float);
            if (211 <= (int) item && (int) item <= 230)
                return typeof (float);

            // Only ids outside every range above arrive here. Each one is sorted by explicit
            // listing into float, int, bool or ThermalControlMode.
            switch (item)
            {
                case (ItemId.RESERVED_ITEM_START):
                case (ItemId.HOST_CLOCK_FREQUENCY):
                case (ItemId.REFERENCE_FREQUENCY):
                case (ItemId.PCIE_FREQUENCY):
                case (ItemId.PCI_FREQUENCY):
                case (ItemId.MEMORY_FREQUENCY):
                case (ItemId.TURBO_MODE_CURRENT_MAX):
                case (ItemId.TURBO_MODE_POWER_MAX):
                case (ItemId.TURBO_MODE_ONE_CORE_MAX_RATIO):
                case (ItemId.TURBO_MODE_TWO_CORE_MAX_RATIO):
                case (ItemId.TURBO_MODE_THREE_CORE_MAX_RATIO):
                case (ItemId.TURBO_MODE_FOUR_CORE_MAX_RATIO):
                case (ItemId.TURBO_MODE_FIVE_CORE_MAX_RATIO):
                case (ItemId.TURBO_MODE_SIX_CORE_MAX_RATIO):
                case (ItemId.TURBO_MODE_PACKAGE_SHORT_POWER_MAX):
                case (ItemId.TURBO_MODE_PACKAGE_SHORT_TIME_WINDOW):
                case (ItemId.TURBO_MODE_PACKAGE_EXTENDED_POWER_MAX):
                case (ItemId.TURBO_MODE_IACORE_POWER_MAX):
                case (ItemId.TURBO_MODE_IACORE_TIME_WINDOW):
                case (ItemId.TURBO_MODE_GFXCORE_POWER_MAX):
                case (ItemId.TURBO_MODE_GFXCORE_TIME_WINDOW):
                case (ItemId.IACORE_CURRENT_MAX):
                case (ItemId.GFXCORE_CURRENT_MAX):
                case (ItemId.GFX_TURBO_RATIO_LIMIT):
                case (ItemId.GFX_CORE_VOLTAGE):
                case (ItemId.RUNTIME_TURBO_OVERRIDE):
                case (ItemId.MEMORY_MULTIPLIER):
                case (ItemId.QPI_MULTIPLIER):
                case (ItemId.UNCORE_MULTIPLIER):
                case (ItemId.RESERVED_ITEM_VOLTAGE_START):
                case (ItemId.DYNAMIC_CPU_VOLTAGE_OFFSET):
                case (ItemId.FSB_VOLTAGE):
                case (ItemId.MEMORY_VOLTAGE):
                case (ItemId.MCH_VOLTAGE):
                case (ItemId.ICH_VOLTAGE):
                case (ItemId.IOH_VOLTAGE):
                case (ItemId.UNCORE_VOLTAGE):
                case (ItemId.QPI_VOLTAGE):
                case (ItemId.PCH_VOLTAGE):
                case (ItemId.TURBO_MODE_MAX_CPU_VOLTAGE):
                case (ItemId.CPU_PLL_VOLTAGE):
                case (ItemId.CPU_IO_VOLTAGE):
                case (ItemId.RESERVED_DERIVED_START):
                case (ItemId.SYSTEM_BUS_SPEED_MONITOR):
                case (ItemId.NON_TURBO_SPEED_MONITOR):
                case (ItemId.MAX_TURBO_SPEED_MONITOR):
                case (ItemId.MEMORY_FREQUENCY_MONITOR):
                case (ItemId.QPI_FREQUENCY_MONITOR):
                case (ItemId.PCI_FREQUENCY_MONITOR):
                case (ItemId.UNCORE_SPEED_MONITOR):
                    return typeof (float);
                // The memory timing labels fall through, past the blank line, into the fan speed
                // monitor labels, so all of them return int.
                case (ItemId.TCL):
                case (ItemId.TRCD):
                case (ItemId.TRP):
                case (ItemId.TRAS):
                case (ItemId.MEM_COMMANDS_PER_CLOCK):
                case (ItemId.TWR):
                case (ItemId.STATIC_TRD):
                case (ItemId.TRFC):
                case (ItemId.TRRD):
                case (ItemId.TWTR):
                case (ItemId.TRTP):
                case (ItemId.TFAW):
                case (ItemId.TRC):
                case (ItemId.TREFI):
                case (ItemId.TCWL):

                case (ItemId.CPU_FAN_SPEED_MONITOR):
                case (ItemId.CPU_AND_SYSTEM_FAN_SPEED_MONITOR):
                case (ItemId.MCH_FAN_SPEED_MONITOR):
                case (ItemId.VR_FAN_SPEED_MONITOR):
                case (ItemId.CHASSIS_COOLING_FAN_SPEED_MONITOR):
                case (ItemId.CHASSIS_INLET_FAN_SPEED_MONITOR):
                case (ItemId.CHASSIS_OUTLET_FAN_SPEED_MONITOR):
                    return typeof (int);
                // On and off switches return bool, the same type the off-mode fan range returns
                // above.
                case (ItemId.TURBO_MODE_ENABLE):
                case (ItemId.TURBO_MODE_CURRENT_LIMITER):
                case (ItemId.TURBO_MODE_PACKAGE_SHORT_ENABLED):
                case (ItemId.TURBO_MODE_PACKAGE_EXTENDED_ENABLED):
                case (ItemId.TURBO_MODE_PACKAGE_POWER_LOCKED):
                case (ItemId.TURBO_MODE_IACORE_POWER_LIMIT_ENABLED):
                case (ItemId.TURBO_MODE_IACORE_POWER_LOCKED):
                case (ItemId.TURBO_MODE_GFXCORE_POWER_LIMIT_ENABLED):
                case (ItemId.TURBO_MODE_GFXCORE_POWER_LOCKED):
                case (ItemId.PLL_SWITCH):
                case (ItemId.EIST_ENABLE):
                case (ItemId.INTERNAL_PLL_OVERVOLTAGE):
                    return typeof (bool);
                // Thermal mode is carried as the ThermalControlMode type itself, not as a number.
                case (ItemId.THERMAL_MODE):
                    return typeof (ThermalControlMode);
                // An id outside every range and not listed throws ArgumentException naming the id.
                // A newly added ItemId therefore has to be listed here or fall inside one of the
                // ranges above before GetType accepts it.
                default:
                    throw new ArgumentException(string.Format("Unhandled ItemId type={0}", item));
            }
        }

        /// <summary>
        /// Classifies by raw value alone: 1 to 153 are settings, 154 to 161 derived settings and
        /// 162 to 230 monitoring. The three spans meet without gaps, so every value from 1 to 230
        /// gets a type. For example, 160 misses the first two checks and the third returns
        /// DERIVED_SETTING_TYPE.
        /// </summary>
        public static ItemType GetItemType(ItemId item)
        {
            if (1 <= (int) item && (int) item <= 153)
                return ItemType.SETTING_ITEM_TYPE;
            if (162 <= (int) item && (int) item <= 230)
                return ItemType.MONITORING_ITEM_TYPE;
            if (154 <= (int) item && (int) item <= 161)
                return ItemType.DERIVED_SETTING_TYPE;
            // Only 0, negative values and values above 230 reach this throw.
            throw new ArgumentException(string.Format("Unhandled ItemId type={0}", item));
        }

        /// <summary>
        /// Maps a monitor id to a meter type by its offset from the start of its span, so each span
        /// must line up with a run of consecutive MeterTypes values. Fan ids 162 to 175 map to 51
        /// to 64, temperature ids 176 to 210 to 0 to 34, and voltage ids 211 to 230 to 77 to 96,
        /// with the top four voltage results replaced by name.
        /// </summary>
        public static MeterTypes GetMeterType(ItemId itemId)
        {
            // Each branch below either sets both locals or throws, so they are always assigned
            // when the return is reached.
            byte offset;
            MeterTypes meterType;

            if (((int) itemId >= 162) &&
                ((int) itemId <= 175))
            {
                // The offset is 0 to 13 here, so the byte cast keeps every bit. For example, id
                // 170 gives offset 8 and meter type 59.
                offset = (byte) ((int) itemId - 162);
                meterType = (MeterTypes) (byte) (51 + offset);

                // assert fan type
                if ((byte) meterType > 64)
                {
                    // This throws a plain Exception rather than the ArgumentException used
                    // elsewhere in the class, so a caller catching only ArgumentException won't
                    // catch it.
                    throw new Exception("Currently no non-QST Fan Speeds are supported");
                }
            }
            else if (((int) itemId >= 176) &&
                     ((int) itemId <= 210))
            {
                // Temperature meter types start at 0, so the meter type is the offset itself: 176
                // gives 0 and 210 gives 34.
                offset = (byte) ((int) itemId - 176);
                meterType = (MeterTypes) offset;

                // assert temperature type
                if ((byte) meterType > 50)
                {
                    throw new Exception("Currently no non-QST Temperature usages are supported");
                }
            }
            else if (((int) itemId >= 211) &&
                     ((int) itemId <= 230))
            {
                offset = (byte) ((int) itemId - 211);
                // Voltage meter types start at 77: id 211 gives 77, 226 gives 92 and 230 gives 96.
                meterType = (MeterTypes) (byte) (77 + offset);

                // Results above 92 come from ids 227 to 230. They are not kept as computed; the
                // switch below replaces them with named meter types chosen by the id.
                if ((byte) meterType > 92)
                {
                    // The switch tests itemId, not meterType, so these four names are remapped
                    // only when their ids land above 92. If one of them had a value of 226 or
                    // below, the computed meter type would stand.
                    switch (itemId)
                    {
                        case (ItemId.MEMORY_VOLTAGE_MONITOR):
                            meterType = MeterTypes.Voltage_MEMORY;
                            break;
                        case (ItemId.UNCORE_VOLTAGE_MONITOR):
                            meterType = MeterTypes.Voltage_UNCORE;
                            break;
                        case (ItemId.IOH_VOLTAGE_MONITOR):
                            meterType = MeterTypes.Voltage_IOH_VCC;
                            break;
                        case (ItemId.PCH_VOLTAGE_MONITOR):
                            meterType = MeterTypes.Voltage_PCH_VCC;
                            break;
                        // Any id from 227 to 230 other than the four named monitors throws here
                        // instead of returning a computed value.
                        default:
                            throw new Exception("Unsupported Voltage Monitor request encountered");
                    }
                }
            }
            else
            {
                // Reached by setting and derived ids from 1 to 161 as well as by 0, negatives and
                // values above 230. That is every value GetItemType does not class as
                // MONITORING_ITEM_TYPE.
                throw new Exception("Unknown Meter Type requested");
            }

            return meterType;
        }
    }
}
