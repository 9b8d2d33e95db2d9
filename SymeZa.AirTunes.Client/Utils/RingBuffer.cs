using System;

namespace SymeZa.AirTunes.Client.Utils
{
	/// <summary>
	/// A fixed-size first-in first-out buffer that one thread writes and another reads.
	/// </summary>
	class RingBuffer<T>
	{
		private T[] mBuffer;
		private int mReadIndex;
		private int mCount;

		public RingBuffer(int capacity)
		{
			mBuffer = new T[capacity];
		}

		/// <summary>
		/// Writes all of data or, when it does not fit, nothing.
		/// </summary>
		public void Write(T[] data)
		{
			lock (mBuffer)
			{
				if (data.Length > mBuffer.Length - mCount)
				{
					throw new NotEnoughRoomInBufferException();
				}

				int writeIndex = (mReadIndex + mCount) % mBuffer.Length;
				int firstPart = Math.Min(data.Length, mBuffer.Length - writeIndex);
				Array.Copy(data, 0, mBuffer, writeIndex, firstPart);
				Array.Copy(data, firstPart, mBuffer, 0, data.Length - firstPart);
				mCount += data.Length;
			}
		}

		/// <summary>
		/// Reads up to count items, fewer when fewer are held; empty when the buffer is.
		/// </summary>
		public T[] ReadMin(int count)
		{
			lock (mBuffer)
			{
				T[] result = new T[Math.Min(count, mCount)];
				int firstPart = Math.Min(result.Length, mBuffer.Length - mReadIndex);
				Array.Copy(mBuffer, mReadIndex, result, 0, firstPart);
				Array.Copy(mBuffer, 0, result, firstPart, result.Length - firstPart);
				mReadIndex = (mReadIndex + result.Length) % mBuffer.Length;
				mCount -= result.Length;
				return result;
			}
		}
	}
}
