/*
 * Names a DTO's LiteDB collection; GetCollection strips dots from the name.
 */
namespace CoreLib.DataStorage;

[AttributeUsage(AttributeTargets.Class)]
public class CollectionDefinitionAttribute : Attribute
{
    public CollectionDefinitionAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }
}
