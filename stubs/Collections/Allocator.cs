// Stand-in for Unity.Collections' Allocator and NativeArrayOptions: which native heap a container comes from (here all of them are the managed heap).
namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        Persistent = 4,
        Domain = 6
    }

    public enum NativeArrayOptions
    {
        ClearMemory = 1
    }
}
