using System;
using NationalInstruments.Core;

namespace NationalInstruments.NativeTarget.Runtime
{
	/// <summary>
	/// An immutable entity describing non-buffered struct data items in the Native Target's data item registry.
	/// </summary>
	[Serializable]
	public class BasicNativeDataItemStorage : INativeDataItemStorage, IEquatable<INativeDataItemStorage>, IEquatable<BasicNativeDataItemStorage>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BasicNativeDataItemStorage"/> class.
		/// </summary>
		/// <param name="dataItemType">Type of the data item.</param>
		public BasicNativeDataItemStorage(Type dataItemType)
		{
			// Null is accepted here, but reading DefaultValue then throws, because it reads
			// DataItemType.IsPrimitive.
			DataItemType = dataItemType;
		}

		/// <summary>
		/// Gets the type of the data item. For example <see cref="bool"/>.
		/// </summary>
		/// <value>
		/// The type of the data item.
		/// </value>
		public Type DataItemType { get; private set; }

		/// <summary>
		/// Gets the type that is used when data item type is bound. This is always equivalent to <see cref="DataItemType"/>.
		/// </summary>
		/// <value>
		/// The type of the bound.
		/// </value>
		public Type BindableDataType
		{
			get { return DataItemType; }
		}

		/// <summary>
		/// Gets the default value.
		/// </summary>
		/// <remarks>
		/// if the data item is a primitive type then the <see cref="DefaultValue"/> is zero; otherwise the value is null.
		/// </remarks>
		/// <value>
		/// The default value.
		/// </value>
		public object DefaultValue
		{
			get
			{
				// Zero is converted to the item type, giving 0.0 for double and false for bool.
				// Non-primitive types such as string, decimal and other structs get null rather
				// than a default instance.
				if (DataItemType.IsPrimitive)
					return System.Convert.ChangeType(0, DataItemType, System.Globalization.CultureInfo.InvariantCulture);
				return null;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is buffered.
		/// </summary>
		/// <value>
		///  Always returns <c>false</c> for <see cref="BasicNativeDataItemStorage"/>.
		/// </value>
		public bool IsBuffered
		{
			get { return false; }
		}

		/// <summary>
		/// Determines whether the specified <see cref="BasicNativeDataItemStorage"/> is equal to this instance.
		/// </summary>
		public bool Equals(BasicNativeDataItemStorage other)
		{
			if (ReferenceEquals(other, null))
				return false;
			if (ReferenceEquals(this, other))
				return true;
			return DataItemType == other.DataItemType;
		}

		/// <summary>
		/// Determines whether the specified <see cref="INativeDataItemStorage"/> is equal to this instance.
		/// </summary>
		/// <param name="other">The object to compare with the current object.</param>
		/// <returns>
		///   <c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.
		/// </returns>
		public bool Equals(INativeDataItemStorage other)
		{
			// This overload accepts derived types through is, unlike Equals(object), which
			// requires the exact runtime type.
			if (!(other is BasicNativeDataItemStorage))
				return false;
			return Equals((BasicNativeDataItemStorage)other);
		}

		/// <summary>
		/// Determines whether the specified <see cref="System.Object" />, is equal to this instance.
		/// </summary>
		/// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
		/// <returns>
		///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
		/// </returns>
		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			if (ReferenceEquals(this, obj))
				return true;
			// When called on a base instance, a derived instance never compares equal through this
			// overload.
			return obj.GetType() == GetType() && Equals((BasicNativeDataItemStorage) obj);
		}

		/// <summary>
		/// Gets the hashcode.
		/// </summary>
		/// <returns>A hashcode for the value of the immutable datatype.</returns>
		public override int GetHashCode()
		{
			// Hashes only DataItemType, the one field Equals compares.
			return DataItemType != null ? DataItemType.GetHashCode() : 0;
		}

		/// <summary>
		/// Check if ont this object is equal to another <see cref="BasicNativeDataItemStorage"/>, using reference equality for null values.
		/// </summary>
		/// <param name="left">A <see cref="BasicNativeDataItemStorage"/> that is the left hand side of the equality operator.</param>
		/// <param name="right">A <see cref="BasicNativeDataItemStorage"/> that is the right hand side of the equality operator.</param>
		/// <returns>If both are null, type reference equal, or if the type values are equal.</returns>
		public static bool operator ==(BasicNativeDataItemStorage left, BasicNativeDataItemStorage right)
		{
			// object.Equals handles null on either side, then calls the virtual Equals(object).
			return Equals(left, right);
		}

		/// <summary>
		/// Check if this object does not equal another <see cref="BasicNativeDataItemStorage"/>, using reference equality for null values.
		/// </summary>
		/// <param name="left">A <see cref="BasicNativeDataItemStorage"/> that is the left hand side of the unequality operator.</param>
		/// <param name="right">A <see cref="BasicNativeDataItemStorage"/> that is the right hand side of the unequality operator.</param>
		/// <returns>If both are null, type reference equal, or if the type values are equal.</returns>
		public static bool operator !=(BasicNativeDataItemStorage left, BasicNativeDataItemStorage right)
		{
			return !Equals(left, right);
		}
	}
}
