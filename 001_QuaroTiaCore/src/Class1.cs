namespace QuaroTia.Core
{
    public class Class1
    {
    }
}
