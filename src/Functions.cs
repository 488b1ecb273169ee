/// <summary>
/// An empty static class that declares no fields or methods.
/// </summary>
public static class Functions
{
}
