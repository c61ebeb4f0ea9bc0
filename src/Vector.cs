/*
 * Keeps elements in a backing array whose first size slots hold the values, with every growth
 * going through the Capacity setter. Push and the Size setter grow the array before writing, while
 * Pop only lowers the count and leaves old values in place.
 */
using System;
using System.Collections.Generic;

namespace Demo
{
	/// <summary>
	/// Resizable array container. Reallocates elements when the capacity is reached.
	/// </summary>
	/// <typeparam name="TValue">Value type being stored.</typeparam>
	public class Vector<TValue> : IEnumerable<TValue>
	{
		TValue[] array;
		int size;

		public Vector(int capacity)
		{
			array = new TValue[capacity];
			size = 0;
		}

		public int Capacity
		{
			set
			{
				// Capacities below the live count are ignored, so no element is dropped.
				if (value < size)
					return;

				var newArray = new TValue[value];

				for (int i = 0; i < size; ++i)
					newArray[i] = array[i];

				array = newArray;
			}

			get { return array.Length; }
		}

		/// <summary>
		/// When full, capacity doubles with a floor of 8, so a capacity-0 vector grows to 8, then
		/// 16.
		/// </summary>
		public void Push(ref TValue value)
		{
			if (size == array.Length)
				Capacity = Math.Max(8, array.Length * 2);

			array[size++] = value;
		}

		public void Push(TValue value)
		{
			if (size == array.Length)
				Capacity = Math.Max(8, array.Length * 2);

			array[size++] = value;
		}

		public void Push()
		{
			/* Generates garbage values. */
			Size = size + 1;
		}

		public TValue Pop()
		{
			if (size > 0) size--;
			return array[size];
		}



		public int Size
		{
			set
			{
				if (array.Length < value)
				{
					// Doubling starts from at least 1; capacity 3 with value 10 gives 6, then 12.
					int newCapacity = Math.Max(1, array.Length);

					while (newCapacity < value)
						newCapacity *= 2;

					Capacity = newCapacity;
				}

				size = value;
			}

			get { return size; }
		}

		public TValue this[int i]
		{
			set { array[i] = value; }
			get { return array[i]; }
		}

		public TValue Front
		{
			set { array[0] = value; }
			get { return array[0]; }
		}

		public TValue Back
		{
			set { array[this.size - 1] = value; }
			get { return array[this.size - 1]; }
		}

		public IEnumerator<TValue> GetEnumerator ()
		{
			for (int i = 0; i < size; ++i)
				yield return array[i];
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// This is the whole backing array, which may be longer than Size.
		/// </summary>
		public TValue[] Array { get { return array; } }
	}
}
