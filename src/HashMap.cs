using System;
using System.Collections.Generic;

namespace Demo
{
	/// <summary>
	/// Hash table for storing and accessing values in O(1) time.
	/// </summary>
	/// <typeparam name="TValue">Value type being stored.</typeparam>
	/// <example>
	/// <code>
	/// HashMap<int> map = new HashMap<int>();
	/// map[18446744073709550000] = 42;
	/// int i = map[18446744073709550000]; //42
	/// if (map.HasKey(18446744073709550000)) //always true
	///
	/// foreach (ulong key in map.Keys) //enumerate keys
	/// foreach (int value in map.Values) //enumerate values
	/// foreach (HashMap<int>.Pair pair in map) //retrieve key/value pairs
	/// {
	/// 	ulong key = pair.Key;
	/// 	int value = pair.Value;
	/// }
	/// </code>
	/// </example>
	public class HashMap<TValue> : IEnumerable<HashMap<TValue>.Pair>
	{
		public struct Pair
		{
			public TValue Value;
			public ulong Key;
		}

		Pair[] array;
		/// <summary>
		/// isUsed marks occupied slots, and used lists occupied slot indices in insertion order,
		/// with count entries valid.
		/// </summary>
		bool[] isUsed;
		uint[] used;
		int count;
		float limit;

		public HashMap()
		{
			// Table sizes stay prime so every probe step is coprime with the length and a probe
			// can reach every slot.
			array = new Pair[7];
			used = new uint[array.Length];
			isUsed = new bool[array.Length];
			limit = 0.7f;
			count = 0;
		}

		static bool IsPrime(uint n)
		{
			if (n <= 1) return false;
			if (n == 2) return true; //2 is prime
			if ((n & 1) == 0) return false; //even
			uint i = 3;

			while (i * i <= n)
			{
				if (n % i == 0) return false; //has factors
				i += 2; //odd i
			}

			return true;
		}

		static uint LowestPrimeAbove(uint n)
		{
			while (!IsPrime(n)) n++;
			return n;
		}

		/// <summary>
		/// Sets the fill limit of the hash table before doing a grow operation.
		/// </summary>
		public float Limit
		{
			set
			{
				if (value <= 0 || value >= 1)
					throw new Exception ("HashMap fill limit is out of bounds.");

				limit = value;

				// A lower limit can leave the table already past it, so it grows at once.
				if (count >= limit * array.Length)
					Rehash();
			}
			get { return limit; }
		}

		uint GetIndex(ulong key)
		{
			ulong collisions = 0;

			// Double hashing with a step of 1 + key % (length - 1), always between 1 and length -
			// 1. With length 7 and key 10 the probe visits slots 3, 1, 6 and so on. Because the
			// limit stays below 1, a free slot always exists and the loop ends.
			ulong hash = key % (ulong)array.Length;

			while (isUsed[hash] && array[hash].Key != key)
			{
				// double hash stuff
				collisions++;
				hash = (key + collisions * (1 + key % (ulong)(array.Length - 1))) % (ulong)array.Length;
			}

			return (uint)hash;
		}

		/// <summary>
		/// Checks if a key is used in the hash table.
		/// </summary>
		public bool HasKey(ulong key)
		{
			return isUsed[GetIndex(key)];
		}

		public bool TryGetValue(ulong Key, out TValue value)
		{
			var index = GetIndex(Key);

			value = array[index].Value;

			return isUsed[index];
		}

		/// <summary>
		/// Access a value in the hashmap.
		/// </summary>
		/// <param name="key">Element key.</param>
		/// <exception cref="KeyNotFoundException">Thrown when trying to get a key that doesn't exist.</exception>
		public TValue this[ulong key]
		{
			set
			{
				var index = GetIndex(key);

				if (!isUsed[index])
				{
					// Growth is checked before inserting a new key. With 7 slots and limit 0.7,
					// the table grows when the fifth key arrives. The slot must then be looked up
					// again in the new table.
					if (count + 1 >= limit * array.Length)
					{
						Rehash();
						index = GetIndex(key);
					}

					used[count++] = index;
				}

				isUsed[index] = true;

				array[index].Key = key;
				array[index].Value = value;
			}

			get
			{
				var index = GetIndex(key);
				if (!isUsed[index]) throw new KeyNotFoundException();
				return array[index].Value;
			}
		}

		void Rehash()
		{
			var oldArray = this.array;
			var oldIsUsed = isUsed;
			var oldUsed = used;
			var oldCount = this.count;

			count = 0;

			// The table grows to the smallest prime at or above double its size, e.g. 7 becomes
			// 17.
			array = new Pair[LowestPrimeAbove((uint)array.Length * 2)];

			used = new uint[array.Length];
			isUsed = new bool[array.Length];

			// Reinserting through used keeps the insertion order. Both count and used are rebuilt
			// by the indexer.
			for (int i = 0; i < oldCount; i++)
				this[oldArray[oldUsed[i]].Key] = oldArray[oldUsed[i]].Value;
		}

		/// <summary>
		/// Removes all elements from the HashMap.
		/// </summary>
		public void Clear()
		{
			// Only the flags are reset. The key and value slots are reused by later inserts.
			for (int i = 0; i < used.Length; i++)
				isUsed[i] = false;

			count = 0;
		}

		/// <summary>
		/// Returns number of elements in the hash table.
		/// </summary>
		public int Count
		{
			get { return count; }
		}

		/// <summary>
		/// Enumerates all used keys in the table.
		/// </summary>
		public IEnumerable<ulong> Keys
		{
			get
			{
				for (int i = 0; i < this.count; ++i)
					yield return array[used[i]].Key;
			}
		}

		/// <summary>
		/// Enumerates all used values in the table.
		/// </summary>
		public IEnumerable<TValue> Values
		{
			get
			{
				for (int i = 0; i < this.count; ++i)
					yield return array[used[i]].Value;
			}
		}

		public IEnumerator<Pair> GetEnumerator()
		{
			for (int i = 0; i < count; ++i)
				yield return array[used[i]];
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
