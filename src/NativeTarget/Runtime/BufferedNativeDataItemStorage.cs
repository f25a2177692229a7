using System;
using System.Diagnostics.Contracts;
using NationalInstruments.Core;
using NationalInstruments.DataValues;

namespace NationalInstruments.NativeTarget.Runtime
{
	/// <summary>
	/// An immutable entity describing a buffered struct data items in the Native Target's data item registry.
	/// </summary>
	[Serializable]
	public class BufferedNativeDataItemStorage : INativeDataItemStorage, IEquatable<INativeDataItemStorage>, IEquatable<BufferedNativeDataItemStorage>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BufferedNativeDataItemStorage"/> class.
		/// </summary>
		/// <param name="dataItemType">
		/// Type of the data item. This is the element type that the buffer holds.
		/// </param>
		/// <param name="bufferSize">
		/// Size of the buffer. This is the amount of entries in the buffer.
		/// </param>
		public BufferedNativeDataItemStorage(Type dataItemType, int bufferSize)
		{
			// Neither argument is checked. bufferSize reaches the history buffer constructor
			// unchanged when DefaultValue is read.
			DataItemType = dataItemType;
			BufferSize = bufferSize;
		}

		/// <summary>
		/// Gets the size of the buffer.
		/// </summary>
		/// <remarks>
		/// This is the maximum entries of data item type that the buffer holds.
		/// </remarks>
		/// <value>
		/// The size of the buffer.
		/// </value>
		public int BufferSize {get; private set;}

		/// <summary>
		/// Gets the type of the data item.
		/// This is the element type that the history buffer (actual instance at runtime) holds.
		/// Non primitive types are allowed such as ICluster.
		/// </summary>
		public Type DataItemType { get; private set; }
        
		/// <summary>
		/// Gets the type that the data item is bound to. For example if the data item is an array, 
		/// such as <c>uint32[5,*]</c>, then the associated <see cref="BindableDataType"/> might be <see cref="I2DHistoryBuffer{UInt32}"/> 
		/// where the underlying type is UInt32.
		/// </summary>
		/// <value>
		/// The type of the bindable data.
		/// </value>
		public Type BindableDataType
		{
			get
			{
				// Array rank decides the buffer interface. float[] binds to IHistoryBuffer<float>
				// and float[,] to I2DHistoryBuffer<float>. An array of AnalogWaveform<float>
				// counts one rank higher, so it binds to I2DHistoryBuffer<AnalogWaveform<float>>.
				if (DataItemType.IsArray)
				{
					int historyBufferRank = GetHistoryBufferRank(DataItemType);
					Type elementType = DataItemType.GetElementType();
					if (historyBufferRank == 2)
					{
						return typeof(I2DHistoryBuffer<>).MakeGenericType(elementType);
					}
					else
					{
						// Any rank other than 2 reaches this branch. The assertion reports arrays
						// whose declared rank is not 1.
						Log.Assert(635861985, ((DataItemType.GetArrayRank() == 1)), "BufferedNativeDataItemStorage assertion failure");
						return typeof(IHistoryBuffer<>).MakeGenericType(elementType);
					}
				}
				else
				{
					// Non-array types, ICluster included, bind to a one-dimensional buffer of the
					// type itself.
					return typeof(IHistoryBuffer<>).MakeGenericType(DataItemType);
				}
			}
		}

		/// <summary>
		/// Gets the default value for a particular <see cref="BufferedNativeDataItemStorage"/>.
		/// </summary>
		/// <remarks>
		/// The default value for a buffered data item is a newly created history buffer of <see cref="BufferSize"/> entries.
		/// </remarks>
		/// <value>
		/// The default value of the data item.
		/// </value>
		public object DefaultValue
		{
			get
			{
				// Each read builds a new buffer, so callers never share an instance through this
				// property.
				return CreateDefaultHistoryBuffer(DataItemType, BufferSize);
			}
		}

		/// <summary>
		/// The generic buffer types are closed over the element type at run time and must expose a
		/// public constructor taking the int size. Otherwise GetConstructor returns null and the
		/// Invoke call fails.
		/// </summary>
		internal static object CreateDefaultHistoryBuffer(Type dataItemType, int bufferSize)
		{
			if (dataItemType.IsArray)
			{
				int historyBufferRank = GetHistoryBufferRank(dataItemType);

				// Uses the same rank rule as BindableDataType. A 2D buffer holds the array's
				// element type, not the array type.
				if (historyBufferRank == 2)
				{
					return typeof(HistoryBuffer2D<>)
						.MakeGenericType(dataItemType.GetElementType())
						.GetConstructor(new[] { typeof(int) })
						.Invoke(new object[] { bufferSize });
				}
				else
				{
					Log.Assert(3417896977, (historyBufferRank == 1), "BufferedNativeDataItemStorage assertion failure");

					return typeof(HistoryBuffer<>)
						.MakeGenericType(dataItemType.GetElementType())
						.GetConstructor(new[] { typeof(int) })
						.Invoke(new object[] { bufferSize });
				}
			}
			else
			{
				// A non-array ICluster gets a two-dimensional buffer of object instead of a buffer
				// of ICluster.
				if (dataItemType == typeof(ICluster))
				{
					return new HistoryBuffer2D<object>(bufferSize);
				}
				else
				{
					return typeof(HistoryBuffer<>)
						.MakeGenericType(dataItemType)
						.GetConstructor(new[] { typeof(int) })
						.Invoke(new object[] { bufferSize });
				}
				
			}
		}

		private static int GetHistoryBufferRank(Type dataItemType)
		{
			{
				// Arrays of arrays of Waveforms are not allowed in a PFLang assemblyPackage, so either they are arrays of singles or arrays of waveforms of singles.
				// Since arrays of singles map to 1D Buffers and we're allowing analog waveforms to be passed as instantiated, even though they are really arrays of singles.
				// Check if array element type is a generic (or not) type definition and compare the generic definitions.
				int historyBufferRank = dataItemType.GetArrayRank();
				Type historyBufferElementType = dataItemType.GetElementType();
				// IsGenericType must be checked first, because GetGenericTypeDefinition throws on
				// non-generic types. Comparing definitions matches AnalogWaveform of any sample
				// type, counted as one extra dimension. For example, AnalogWaveform<float>[] has
				// array rank 1, so this returns 2.
				if (historyBufferElementType.IsGenericType && historyBufferElementType.GetGenericTypeDefinition() == typeof(AnalogWaveform<>))
				{
					historyBufferRank = historyBufferRank + 1;
				}
				return historyBufferRank;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the specified <see cref="BufferedNativeDataItemStorage"/> is buffered.
		/// </summary>
		/// <value>
		///  Always returns <c>true</c> for <see cref="BufferedNativeDataItemStorage"/>.
		/// </value>
		public bool IsBuffered
		{
			get { return true; }
		}

		/// <summary>
		/// Determines whether the specified <see cref="BufferedNativeDataItemStorage"/>, is equal to this instance.
		/// </summary>
		/// <param name="other">The other value of <see cref="BufferedNativeDataItemStorage"/> to compare with this instance.</param>
		/// <returns>
		///   <c>true</c> if the specified <see cref="BufferedNativeDataItemStorage"/> is equal to this instance; otherwise, <c>false</c>.
		/// </returns>
		public bool Equals(BufferedNativeDataItemStorage other)
		{
			if (ReferenceEquals(other, null))
				return false;
			if (ReferenceEquals(this, other))
				return true;
			// Both fields take part, so the same type with buffer sizes 10 and 20 compares
			// unequal.
			return BufferSize == other.BufferSize && DataItemType == other.DataItemType;
		}

		/// <summary>
		/// Determines whether the specified <see cref="BufferedNativeDataItemStorage"/> is equal to this instance.
		/// </summary>
		/// <param name="other">The other value to compare with this instance.</param>
		/// <returns>
		///   <c>true</c> if the specified <see cref="BufferedNativeDataItemStorage" /> is equal to this instance; otherwise, <c>false</c>.
		/// </returns>
		public bool Equals(INativeDataItemStorage other)
		{
			if (!(other is BufferedNativeDataItemStorage))
				return false;
			return Equals(other as BufferedNativeDataItemStorage);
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
			return obj.GetType() == GetType() && Equals((BufferedNativeDataItemStorage) obj);
		}

		/// <summary>
		/// Returns a hash code for this instance.
		/// </summary>
		/// <returns>
		/// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
		/// This is the combined Buffer size and <see cref="DataItemType" />.
		/// </returns>
		public override int GetHashCode()
		{
			// For example, BufferSize 10 contributes 3970, which is XORed with the type's hash. A
			// null type contributes 0.
			return (BufferSize * 397) ^ ((DataItemType != null) ? DataItemType.GetHashCode() : 0);
		}

		/// <summary>
		/// Check if ont this object is equal to another <see cref="BufferedNativeDataItemStorage"/>, using reference equality for null values.
		/// </summary>
		/// <param name="left">A <see cref="BufferedNativeDataItemStorage"/> that is the left hand side of the equality operator.</param>
		/// <param name="right">A <see cref="BufferedNativeDataItemStorage"/> that is the right hand side of the equality operator.</param>
		/// <returns>If both are null, buffer size are equal, type reference equal, or if the type values are equal.</returns>
		public static bool operator ==(BufferedNativeDataItemStorage left, BufferedNativeDataItemStorage right)
		{
			// object.Equals handles null on either side before calling the virtual Equals(object).
			return Equals(left, right);
		}
        
		/// <summary>
		/// Check if this object does not equal another <see cref="BufferedNativeDataItemStorage"/>, using reference equality for null values.
		/// </summary>
		/// <param name="left">A <see cref="BufferedNativeDataItemStorage"/> that is the left hand side of the unequality operator.</param>
		/// <param name="right">A <see cref="BufferedNativeDataItemStorage"/> that is the right hand side of the unequality operator.</param>
		/// <returns>If any of buffer size not equal, type reference not equal, type not equal, or if this or the other are null.</returns>
		public static bool operator !=(BufferedNativeDataItemStorage left, BufferedNativeDataItemStorage right)
		{		
			return !Equals(left, right);
		}
	}
}
