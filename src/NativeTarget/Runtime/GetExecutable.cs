using NationalInstruments.ExecutionFramework;
using NationalInstruments.Restricted.NativeTarget.Runtime;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary> Callback issued to convert an <see cref="IExecutableId" /> into an <see cref="IExecutable" />. </summary>
    /// <param name="marshallableExecutableId"> Name of the executable we need. </param>
    /// <returns>An executable named after <paramref name="marshallableExecutableId" /> if it exists</returns>
    public delegate NativeExecutable GetExecutable(MarshallableExecutableId marshallableExecutableId);
}
