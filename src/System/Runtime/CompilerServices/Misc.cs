/*
 * Declares the three caller-information attributes in the namespace where the C# compiler looks
 * for them, so parameters marked with them, as in CMM.showMSG, receive caller member, file and
 * line; also declares connCallback.
 */
using dalveLix;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    sealed public class CallerMemberNameAttribute : Attribute
    {
    }
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    sealed public class CallerFilePathAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    sealed public class CallerLineNumberAttribute : Attribute
    {
    }
}



namespace dalveLix
{
    public delegate void connCallback(string dispName);
}
