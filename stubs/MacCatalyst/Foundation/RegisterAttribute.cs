/*
 * Stand-in for Foundation's RegisterAttribute of the macOS platform: names the class for the
 * Objective-C runtime. Off macOS there is no such runtime, so it only records the name.
 */
namespace Foundation;

[AttributeUsage(AttributeTargets.Class)]
public sealed class RegisterAttribute : Attribute
{
    public RegisterAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }
}
