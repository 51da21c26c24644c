namespace BraviDor.Data.BusinessObjects.Mapper.TargetedMapping;

/// <summary>Names the counterpart of a property that has another name on the other side.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class MapToAttribute : Attribute
{
    public MapToAttribute(string propertyName)
    {
        PropertyName = propertyName;
    }

    public string PropertyName { get; }
}
