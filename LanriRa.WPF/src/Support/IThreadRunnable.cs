/*
 * Declares a single parameterless Run operation that implementers supply.
 */
namespace Support
{
    internal interface IThreadRunnable
    {
        void Run();
    }
}
