namespace DalsaLix.Models
{
    /// <summary>
    /// A perm stone property type (Property_Info_*_Prop_ID) with its description, for the type
    /// picker of the record details.
    /// </summary>
    public class PropertyTypeInfo
    {
        public int TypeId { get; set; }
        public string DisplayText => $"{TypeId} - {Name}";
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        public PropertyTypeInfo(int typeId, string name, string description)
        {
            TypeId = typeId;
            Name = name;
            Description = description;
        }
    }
}
