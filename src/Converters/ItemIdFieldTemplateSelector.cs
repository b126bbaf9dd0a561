/*
 * Picks the editor template for each EditableProperty row by testing its Key against an ordered
 * chain of name rules, a few of which also test TableName or SourceTableId. The first rule that
 * matches wins, so moving a rule changes which template a key gets. Each rule returns its own
 * template if set, else DefaultTemplate, else the base selector's result, which is null. Items
 * that are not EditableProperty, and keys no rule matches, get DefaultTemplate. Most rules route
 * to ItemIdTemplate; the rest pick drop-rate, date, point, NPC essence, recipe, addon, property,
 * trade and icon templates.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using DalsaLix.Models;
using DalsaLix.Services;

namespace DalsaLix.Converters
{
    public class ItemIdFieldTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Second choice in every rule and the result when nothing matches; if it is unset, those
        /// paths return the base selector's null.
        /// </summary>
        public DataTemplate? DefaultTemplate { get; set; }
        /// <summary>
        /// Target of most rules here, including item, goods, material, award, gift and upgrade keys
        /// and any key with a config mapping.
        /// </summary>
        public DataTemplate? ItemIdTemplate { get; set; }
        public DataTemplate? PointIdTemplate { get; set; }
        /// <summary>
        /// Chosen for the exact key Shop and for keys starting Exchange_1_ or Exchange_2_.
        /// </summary>
        public DataTemplate? NpcEssenceTemplate { get; set; }
        public DataTemplate? RecipeIdTemplate { get; set; }
        /// <summary>
        /// Chosen for Type and Sub_Type, except Type in EQUIPMENT_ADDON, which is checked first.
        /// </summary>
        public DataTemplate? RecipeTypeTemplate { get; set; }
        public DataTemplate? TradeBehaviorTemplate { get; set; }
        public DataTemplate? IconPathIdTemplate { get; set; }
        /// <summary>
        /// Used only when TableName is exactly EQUIPMENT_ADDON and the key is Type;
        /// AddonCountTemplate is the matching case for Count.
        /// </summary>
        public DataTemplate? AddonTypeTemplate { get; set; }
        public DataTemplate? PropertyTypeTemplate { get; set; }
        public DataTemplate? DatePickerTemplate { get; set; }
        public DataTemplate? DropRateTemplate { get; set; }
        public DataTemplate? AddonCountTemplate { get; set; }

        /// <summary>
        /// Key must be non-null here, because the first rules call StartsWith on it directly.
        /// </summary>
        public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        {
            // Anything else, null included, skips every rule and drops to the final default
            // return.
            if (item is EditableProperty property)
            {
                // Trace table name and property key for addon files
                if (property.TableName?.Contains("212") == true)  // Addon files
                {
                    // Logging only: a TableName containing 212 does not change the template
                    // picked, and a null TableName skips the log.
                    Debug.WriteLine($"📋 Selecting template for field '{property.Key}' in table '{property.TableName}'");
                }

                // Drop rate fields come first
                // Monster drop rates
                if (property.Key.StartsWith("Item_Drop_Chance_") || 
                    (property.Key.StartsWith("Materials_") && property.Key.EndsWith("_Probability")))
                {
                    // For example, Item_Drop_Chance_3 and Materials_2_Probability both match here,
                    // while a Materials_ key ending in _ID goes on to the item rules.
                    return DropRateTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);
                }

                // Date picker for time fields
                if (!property.Key.EndsWith("_ID") && (property.Key.Contains("_Time_") || property.Key.EndsWith("_Time") || property.Key == "Start_Time" || property.Key == "End_Time"))
                {
                    // Runs before the ID rules; a key ending in _ID, such as
                    // Life_Time_Award_1_Item_ID, is left to the award rules below.
                    return DatePickerTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);
                }

                // Check for Item_ID_ with specific number patterns (like Item_ID_1, Item_ID_2)
                if (property.Key.StartsWith("Item_ID_") && property.Key.Length > 8)
                {
                    // Check if it's followed by numbers only
                    var suffix = property.Key.Substring(8);
                    // Substring(8) drops the eight-character Item_ID_ prefix, so Item_ID_12 leaves
                    // 12 and matches. Item_ID_1_Count leaves 1_Count, fails the parse and still
                    // reaches ItemIdTemplate through the Item_ID_ prefix rule further down.
                    if (int.TryParse(suffix, out _))
                        return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);
                }

                // Item_*_ID fields use the item template
                if (property.Key.StartsWith("Item_") && property.Key.EndsWith("_ID"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // Fields that contain ID_Goods_
                if (property.Key.Contains("ID_Goods_"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // Fields that contain _Goods_ and end with _ID_Goods
                if (property.Key.Contains("_Goods_") && (property.Key.EndsWith("_ID_Goods") || 
                    (property.Key.Contains("_Item_Req_") && property.Key.EndsWith("_ID"))))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // Fields that contain _Repu_Req_ and end with _ID (Point IDs)
                if (property.Key.Contains("_Repu_Req_") && property.Key.EndsWith("_ID"))
                {
                    // A key like X_Repu_Req_2_ID lands here. If the key starts with Item_, the
                    // earlier Item_*_ID rule takes it first.
                    return PointIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);
                }

                // Required_Item_3 matches, while Required_Item_Quantity_3 is excluded by the
                // _Quantity_ test and falls through.
                if (property.Key.StartsWith("Item_ID_") || 
                    (property.Key.StartsWith("Required_Item_") && !property.Key.Contains("_Quantity_")))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // Check for NPC Essence fields
                if (property.Key == "Shop" || 
                    property.Key.StartsWith("Exchange_1_") || 
                    property.Key.StartsWith("Exchange_2_"))
                {
                    // Shop must match exactly. The Exchange tests are prefixes, so every
                    // Exchange_1_ or Exchange_2_ subfield uses this template.
                    return NpcEssenceTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);
                }

                // Check for Recipe fields
                if (property.Key == "Recipe_ID")
                {
                    // Only the exact key Recipe_ID matches; other keys that merely contain it fall
                    // through.
                    return RecipeIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);
                }

                // Prescription fields
                if (property.Key.StartsWith("Prescription_"))
                {
                    return RecipeIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);
                }

                // Check for Monster ID List fields
                if (property.Key.StartsWith("Monster_ID_List_"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // Check for Life_Time_Award_*_Item_ID fields
                if (property.Key.StartsWith("Life_Time_Award_") && property.Key.EndsWith("_Item_ID"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // Check for Single_Time_Award_*_ID fields
                if (property.Key.StartsWith("Single_Time_Award_") && property.Key.EndsWith("_ID"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // Check for Product_*_ID_To_Make fields
                if (property.Key.StartsWith("Product_") && property.Key.EndsWith("_ID_To_Make"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // Check for Material_*_ID fields
                if (property.Key.StartsWith("Material_") && property.Key.EndsWith("_ID"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // Check for Materials_*_ID fields
                if (property.Key.StartsWith("Materials_") && property.Key.EndsWith("_ID"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // Check for EQUIPMENT_ADDON Type field (dropdown)
                if (property.Key == "Type" && property.TableName == "EQUIPMENT_ADDON")
                {
                    // Must come before the generic Type rule below, or Type in this table would
                    // get RecipeTypeTemplate. The table name comparison is exact.
                    return AddonTypeTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);
                }

                // Check for Count field in EQUIPMENT_ADDON
                if (property.Key == "Count" && property.TableName == "EQUIPMENT_ADDON")
                {
                    // Count in any other table matches no hard-coded rule and ends with
                    // DefaultTemplate, unless a config mapping covers it.
                    return AddonCountTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);
                }

                // Check for Property_Info_*_Prop_ID fields
                if (property.Key.StartsWith("Property_Info_") && property.Key.EndsWith("_Prop_ID"))
                {
                    // Example: Property_Info_2_Prop_ID. A Property_Info_ key with any other ending
                    // falls through.
                    return PropertyTypeTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);
                }

                // Check for PROFESSION_ADDON skill fields
                if (property.Key.StartsWith("Profession_Addon_Skill_"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // Explicit pattern matching for Decomposion/Refine fields
                if (property.Key == "Decomposion_ID" || property.Key == "Refine_ID")
                {
                    // Extra logging for these two exact keys; the template picked is the same item
                    // template the rules above use.
                    Debug.WriteLine($"📋 ItemIdFieldTemplateSelector: Field '{property.Key}' in table '{property.TableName}' → using ItemIdTemplate");
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);
                }

                // Check for Recipe Type and Sub_Type fields (uses RecipeTypeTemplate)
                if (property.Key == "Type" || property.Key == "Sub_Type")
                {
                    // Type here means Type in any table except EQUIPMENT_ADDON, since that table's
                    // Type has already returned.
                    return RecipeTypeTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);
                }

                // Reference fields registered in table_references.json
                if (property.SourceTableId > 0 && !string.IsNullOrEmpty(property.Key) && 
                    TableReferenceManager.Instance.HasFieldMapping(property.SourceTableId, property.Key))
                {
                    // Reached only when no hard-coded rule above matched. It needs a positive
                    // SourceTableId and a mapping for this exact table and key in
                    // TableReferenceManager. The legacy rules below are tested only when no such
                    // mapping exists.
                    Debug.WriteLine($"📋 Config-driven template: field '{property.Key}' in table {property.SourceTableId} -> ItemIdTemplate");
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);
                }

                // Legacy pattern matching

                // Upgrade_Config fields (Equipment ID, Stone ID, Output Equipment ID)
                if (property.Key.StartsWith("Upgrade_Config_") && 
                    (property.Key.Contains("_Equip_ID") || property.Key.Contains("_Stone_ID") || property.Key.Contains("_Out_Eguip_ID")))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // NPC trade behavior field
                if (property.Key == "Trade_Behavior")
                {
                    return TradeBehaviorTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);
                }

                // Icon Path ID fields
                if (property.Key == "Icon_Path_ID")
                {
                    return IconPathIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);
                }

                // NPC Dialog fields (Canididates_*_Icon)
                if (property.Key.StartsWith("Canididates_") && property.Key.EndsWith("_Icon"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // Player Storehouse fields (Candidate_Items_*_Item_ID)
                if (property.Key.StartsWith("Candidate_Items_") && property.Key.EndsWith("_Item_ID"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // NPC Greeting fields (Equips_ID_*)
                if (property.Key.StartsWith("Equips_ID_"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // EQUIPMENT_ADDON fields (Attribute_*)
                if (property.Key.StartsWith("Attribute_"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // EQUIPMENT fields (Recycle_List_*_Object_ID)
                if (property.Key.StartsWith("Recycle_List_") && property.Key.EndsWith("_Object_ID"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // DROPTABLE fields (Droptable_X_ItemY ID)
                if (property.Key.StartsWith("Droptable_") && property.Key.Contains("_Item") && property.Key.EndsWith(" ID"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // EQUIPMENT_MOSAIC fields (Gem_ID_*_Ordinary_Gem_ID)
                if (property.Key.StartsWith("Gem_ID_") && property.Key.Contains("_Ordinary_Gem_ID"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // BACGIFT fields (Small_Gift_Baqs_*_Gift_Baq_ID)
                if (property.Key.StartsWith("Small_Gift_Baqs_") && property.Key.EndsWith("_Gift_Baq_ID"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // LTGIFT fields (Daily_Award_Item, Award_List_*_Item_ID)
                if (property.Key == "Daily_Award_Item" || 
                    (property.Key.StartsWith("Award_List_") && property.Key.EndsWith("_Item_ID")))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // LOOT_CARD fields (Item_IDs_*)
                if (property.Key.StartsWith("Item_IDs_"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // TASK_ECHELON fields (Element_List_*_Award_Item_* or Element_List_*_Condition_Arg_*)
                if (property.Key.StartsWith("Element_List_") && 
                    (property.Key.Contains("_Award_Item_") || property.Key.Contains("_Condition_Arg_")))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // RAND fields (Gifts_*_ID_Object)
                if (property.Key.StartsWith("Gifts_") && property.Key.EndsWith("_ID_Object"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);

                // TASK_GIFT_PACKAGE fields (Group_Gifts_*_Gifts_*_ID)
                if (property.Key.StartsWith("Group_Gifts_") && property.Key.Contains("_Gifts_") && property.Key.EndsWith("_ID"))
                    return ItemIdTemplate ?? DefaultTemplate ?? base.SelectTemplate(item, container);
            }

            // Reached by non-EditableProperty items and by keys no rule matched. The legacy rules
            // above compare exact text, so Droptable_2_Item5 ID needs the space before ID, and
            // Gifts_1_ID_Object needs that exact ending.
            return DefaultTemplate ?? base.SelectTemplate(item, container);
        }
    }
}
