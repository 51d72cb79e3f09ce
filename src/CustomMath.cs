/// <summary>
/// Returns the product of two integers; unchecked arithmetic wraps on overflow.
/// </summary>
public class CustomMath
{
    public static int multiplu(int a, int b)
    {
        return a * b;
    }
}
