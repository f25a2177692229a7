using NationalInstruments.NativeTarget.Runtime;
using System;

namespace NationalInstruments.Restricted.NativeTarget.Runtime
{
    ///<summary>Struct representing Signal Data Information</summary>
    public struct SignalDataInfo : IEquatable<SignalDataInfo>
    {
        /// <summary>
        /// No constructor and readonly private fields: managed code here never assigns them, and
        /// default(SignalDataInfo) holds zero pointers and a default TdrPointer.
        /// </summary>
        private readonly IntPtr _signalId;
        private readonly IntPtr _dataPointer;
        private readonly TdrPointer _dataTdr;

        /// <summary>
        /// Gets the identifier of this signal.
        /// </summary>
        public string MarshalSignalId()
        {
            // Decodes on every call, allocating a new string each time and requiring _signalId to
            // still point at live memory.
            return Utf8Marshaler.NativeToString(_signalId);
        }

        /// <summary>
        /// Gets the pointer for a unique identifier pointer for this signal.
        /// </summary>
        public IntPtr SignalIdPointer => _signalId;

        /// <summary>
        /// Gets the pointer to this data on the wire.
        /// </summary>
        public IntPtr DataPointer => _dataPointer;

        /// <summary>
        /// Gets the data of a specific signal in a format of TDR.
        /// </summary>
        public TdrPointer DataTdr => _dataTdr;

        ///<summary>Check Equality</summary>
        ///<param name="left">Left, of TYPE: SignalDataInfo.</param>
        ///<param name="right">Right, of TYPE: SignalDataInfo.</param>
        ///<returns>Bool representing if two Signal Data info are equal.</returns>
        public static bool operator ==(SignalDataInfo left, SignalDataInfo right)
        {
            // All three fields compare by address, not content; two infos with the same id text at
            // different addresses are unequal.
            return left._signalId == right._signalId
                && left._dataPointer == right._dataPointer
                && left._dataTdr == right._dataTdr;
        }

        ///<summary>Check Inequality</summary>
        ///<param name="left">Left, of TYPE: SignalDataInfo.</param>
        ///<param name="right">Right, of TYPE: SignalDataInfo.</param>
        ///<returns>Bool representing if two Signal Data info are not equal.</returns>
        public static bool operator !=(SignalDataInfo left, SignalDataInfo right)
        {
            return !(left == right);
        }

        ///<summary>Check Equality</summary>
        ///<param name="obj">Object, of TYPE: SignalDataInfo.</param>
        ///<returns>Bool representing if to object are equal.</returns>
        public override bool Equals(object obj)
        {
            return (obj is SignalDataInfo) && Equals((SignalDataInfo)obj);
        }

        ///<summary>Gets the hash code.</summary>
        ///<returns>Hash Code.</returns>
        public override int GetHashCode()
        {
            // XOR lets equal fields cancel: if _signalId and _dataPointer hold the same address,
            // the hash depends only on _dataTdr. Swapping those two values gives the same hash.
            return _signalId.GetHashCode() ^
                   _dataPointer.GetHashCode() ^
                   _dataTdr.GetHashCode();
        }

        ///<summary>Check Equality</summary>
        ///<param name="other">Other, of TYPE: SignalDataInfo.</param>
        ///<returns>Bool representing if two Signal Data info are equal.</returns>
        public bool Equals(SignalDataInfo other)
        {
            // Routing through the operator keeps Equals and == from diverging.
            return this == other;
        }
    }
}
