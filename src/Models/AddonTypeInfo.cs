/*
 * Holds one add-on type's id, name, description and parameter count; DisplayText joins id and
 * name, so TypeId 5 with Name "X" gives "5 - X".
 */
namespace DalsaLix.Models
{
    public class AddonTypeInfo
    {
        public int TypeId { get; set; }
        public string DisplayText => $"{TypeId} - {Name}";
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public int ParamCount { get; set; }
        public string ParamDescription { get; set; } = string.Empty;

        public AddonTypeInfo(int typeId, string name, string description, int paramCount, string paramDesc = "")
        {
            TypeId = typeId;
            Name = name;
            Description = description;
            ParamCount = paramCount;
            // A null or empty paramDesc falls back to a generated label, so paramCount 2 gives
            // "Value_2".
            ParamDescription = string.IsNullOrEmpty(paramDesc) ? $"Value_{paramCount}" : paramDesc;
        }
    }
}
