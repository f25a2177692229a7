/*
 * A native executable type tied to a local context. The constructor requires a non-null
 * NativeLVContext, and disposal checks that it is still set before releasing the class reference
 * held under RuntimeName in that context, then lets the base class finish.
 */
using NationalInstruments.Core;

namespace NationalInstruments.NativeTarget.Runtime
{
    public sealed class LocalNativeExecutableType : NativeExecutableType
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public LocalNativeExecutableType(INativeRuntimeExecutionTarget target,
            PlatformDispatcher uiDispatcher, string compiledName, string runtimeName, NativeLVContext context) :
            base(target, uiDispatcher, compiledName, runtimeName)
        {
            Verifier.Verify(context, !context.IsNull(), ExceptionGenerator.ArgumentNull, nameof(context));
            LVContext = context;
        }

        private NativeLVContext LVContext { get; set; }

        protected override void CheckObjectInvariants()
        {
            Verifier.Verify(LVContext, !LVContext.IsNull(), ExceptionGenerator.InvalidOperation, nameof(LVContext));
            base.CheckObjectInvariants();
        }

        protected override void DisposeCore()
        {
            // Invariants are checked first so ReleaseClassReference never runs with a null
            // context.
            CheckObjectInvariants();
            NativeRuntimeExecutionLibrary.Instance.ReleaseClassReference(RuntimeName, LVContext);
            base.DisposeCore();
        }
    }
}
